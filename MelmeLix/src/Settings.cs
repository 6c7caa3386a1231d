/*
 * Keeps the last event id and two folder paths in the registry so they survive restarts. The
 * constructor either creates the key with the current defaults, or reads the stored values and
 * pushes non-empty paths into Program's static paths. Each setter updates its field, Program where
 * relevant, and the registry.
 */
using System;
using System.Security.Principal;
using System.Windows;

namespace MelmeLix
{
    /// <summary>
    /// Persistent settings under HKLM\SOFTWARE\MelmeLix. Writing there requires the LocalSystem
    /// account set by the installer.
    /// </summary>
    public class Settings
    {
        private int m_lastIdTvccRid;
        private string m_repositoriesPath;
        private string m_manifestPath;

        /// <summary>
        /// Must run after Program.Main has set its paths, since those are the defaults. If the key
        /// exists but a value is missing, the defaults apply: 0 for the id and Program.AppDataPath
        /// for both paths. That path is read before either is overwritten below.
        /// </summary>
        public Settings()
        {
            m_lastIdTvccRid = 0;
            m_repositoriesPath = Program.AppDataPath;
            m_manifestPath = Program.ManifestDataPath;
            Microsoft.Win32.RegistryKey key;

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\MelmeLix", true);
            if (key==null)
            {
                key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\MelmeLix",
                Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                key.SetValue("LastIdTvccRid", m_lastIdTvccRid, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("RepositoriesPath", m_repositoriesPath, Microsoft.Win32.RegistryValueKind.String);
                key.SetValue("ManifestPath", m_manifestPath, Microsoft.Win32.RegistryValueKind.String);
            }
            else
            {
                // A stored DWORD comes back as a boxed int, so the ToString and int.Parse round
                // trip returns the same number. A missing value parses the default "0".
                m_lastIdTvccRid = int.Parse(key.GetValue("LastIdTvccRid", "0").ToString());
                m_repositoriesPath = key.GetValue("RepositoriesPath", Program.AppDataPath).ToString();
                m_manifestPath = key.GetValue("ManifestPath", Program.AppDataPath).ToString();

                // An empty stored path leaves Program's path unchanged.
                if (m_repositoriesPath != "")
                    Program.AppDataPath = m_repositoriesPath;

                if (m_manifestPath != "")
                    Program.ManifestDataPath = m_manifestPath;
            }
            key.Close();
        }

        public int LastIdTvccRid
        {
            get
            {
                return m_lastIdTvccRid;
            }

            // Each assignment writes through to the registry at once. If the key has been deleted
            // since startup, only the in-memory value changes.
            set
            {
                m_lastIdTvccRid = value;
                Microsoft.Win32.RegistryKey key;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\MelmeLix", true);
                if (key!=null)
                {
                    key.SetValue("LastIdTvccRid", m_lastIdTvccRid, Microsoft.Win32.RegistryValueKind.DWord);
                    key.Close();
                }
            }
        }

        public string RepositoriesPath
        {
            get
            {
                return m_repositoriesPath;
            }

            // Creates the folder if it is missing, then makes it Program.AppDataPath and stores it
            // in the registry.
            set
            {
                m_repositoriesPath = value;
                if (!System.IO.Directory.Exists(m_repositoriesPath))
                    System.IO.Directory.CreateDirectory(m_repositoriesPath);
                Program.AppDataPath = m_repositoriesPath;

                Microsoft.Win32.RegistryKey key;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\MelmeLix", true);
                if (key != null)
                {
                    key.SetValue("RepositoriesPath", m_repositoriesPath, Microsoft.Win32.RegistryValueKind.String);
                    key.Close();
                }
            }
        }

        public string ManifestPath
        {
            get
            {
                return m_manifestPath;
            }

            // Same steps as RepositoriesPath, for the folder holding manifest.xml. The next
            // addRidToXmlManifest call uses the new folder.
            set
            {
                m_manifestPath = value;
                if (!System.IO.Directory.Exists(m_manifestPath))
                    System.IO.Directory.CreateDirectory(m_manifestPath);
                Program.ManifestDataPath = m_manifestPath;

                Microsoft.Win32.RegistryKey key;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\MelmeLix", true);
                if (key != null)
                {
                    key.SetValue("ManifestPath", m_manifestPath, Microsoft.Win32.RegistryValueKind.String);
                    key.Close();
                }
            }
        }
    }
}
