/*
 * Starts the program: picks the data folder and the UI culture, then runs the main form. It also
 * exposes the data folder used for rid files and a shared alert sound.
 */
using System;
using System.IO;
using System.Media;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;

namespace VelbeNor
{
    static class Program
    {
        private static String m_appDataPath;

        [STAThread]
        static void Main()
        {
            // The default folder is a VelbeNor subfolder of the user's roaming application data,
            // and it is created if absent.
            m_appDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            m_appDataPath += "\\VelbeNor";

            if (!Directory.Exists(m_appDataPath))
                Directory.CreateDirectory(m_appDataPath);

            // A stored AppDataFolder replaces the default folder.
            Setting settings = new Setting();
            m_appDataPath = settings.AppDataFolder;

            if (settings != null)
            {
                // Locale values 1 to 5 set both the formatting culture and the UI culture of this
                // thread before frmMain is created, so its resources load in that language. Any
                // other value keeps the system culture.
                switch (settings.Locale)
                {
                    default:
                        break;
                    case 1:
                        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                        break;
                    case 2:
                        Thread.CurrentThread.CurrentCulture = new CultureInfo("it-IT");
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("it-IT");
                        break;
                    case 3:
                        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                        break;
                    case 4:
                        Thread.CurrentThread.CurrentCulture = new CultureInfo("nl-NL");
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("nl-NL");
                        break;
                    case 5:
                        Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                        break;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }

        /// <summary>
        /// PatrolRid reads this when it builds file paths, so setting it changes where later files
        /// go.
        /// </summary>
        public static string AppDataPath
        {
            get { return m_appDataPath; }
            set { m_appDataPath = value; }
        }

        public static bool PlayDefaultSound()
        {
            // SoundPlayer.Play returns at once while the sound plays in the background, and the
            // method reports true without checking whether playback worked.
            SoundPlayer player = new SoundPlayer(Properties.Resources.Woop_Woop);

            player.Play();
            return true;
        }
    }
}
