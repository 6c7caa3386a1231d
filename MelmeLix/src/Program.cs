/*
 * Entry point of the service process. It sets the default data folder to a VelbeNor subfolder of
 * the running account's application-data folder, creating it if needed, then hands control to the
 * service. The two static paths start out equal. Settings may later replace either from the
 * registry, and the rest of the service reads them from here.
 */
using System;
using System.ServiceProcess;

namespace MelmeLix
{
    static class Program
    {
        static string m_appDataPath;
        static string m_manifestDataPath;
        static void Main()
        {
            m_appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            m_appDataPath += "\\VelbeNor";
            if (!System.IO.Directory.Exists(m_appDataPath))
                System.IO.Directory.CreateDirectory(m_appDataPath);

            m_manifestDataPath = m_appDataPath;

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new MelmeLix()
            };
            ServiceBase.Run(ServicesToRun);
        }

        public static string AppDataPath
        {
            get
            {
                return m_appDataPath;
            }

            set
            {
                m_appDataPath = value;
            }
        }

        public static string ManifestDataPath
        {
            get
            {
                return m_manifestDataPath;
            }

            set
            {
                m_manifestDataPath = value;
            }
        }
    }
}
