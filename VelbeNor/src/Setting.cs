/*
 * Keeps the user's preferences in memory and mirrors them in the current user's registry key
 * SOFTWARE\VelbeNor. The constructor loads every value from that key, or creates the key with the
 * defaults when it is absent, and each property setter writes its own value back at once. Getters
 * read only the fields, so the registry is read once per instance. The AppDataFolder setter is the
 * only one whose effects go beyond the field and the registry: it creates the folder and updates
 * Program.AppDataPath.
 */
using System;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.IO;

namespace VelbeNor
{
    public class Setting
    {
        private bool m_startMinimized;
        private bool m_enableBlink;
        private bool m_enablePopup;
        private bool m_enablePopupLimit;
        private bool m_enablePopupTimeLimit;
        private bool m_enablePlaySound;
        private int m_popupLimit;
        private int m_popupTimeLimit;
        /// <summary>
        /// Starts as Program.AppDataPath and may then be replaced by the stored value.
        /// </summary>
        private string m_appDataFolder;
        private int m_dayLimit;
        private int m_locale;

        /// <summary>
        /// The defaults are assigned before the registry is touched, so every failure path below
        /// still leaves each field with a usable value.
        /// </summary>
        public Setting()
        {
            m_startMinimized = false;
            m_enableBlink = true;
            m_enablePopup = true;
            m_enablePopupLimit = true;
            m_enablePopupTimeLimit = false;
            m_enablePlaySound = true;
            m_popupLimit = 10;
            m_popupTimeLimit = 5;
            // The default folder is whatever Program.AppDataPath holds at the moment the object is
            // built.
            m_appDataFolder = Program.AppDataPath;
            m_dayLimit = 0;
            m_locale = 0;

            // A missing key is created with the defaults and a full-control rule for the current
            // user. An existing key is only read.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor");

            // OpenSubKey gives null when the key does not exist yet, which sends a first run down
            // the creating branch.
            if (key == null)
            {
                try
                {
                    string userDom = Environment.UserDomainName;
                    string userName = Environment.UserName;
                    string userFull = userDom + "\\" + userName;

                    RegistrySecurity security = new RegistrySecurity();
                    security.AddAccessRule(new RegistryAccessRule(userFull, RegistryRights.FullControl, AccessControlType.Allow));
                    // The security descriptor is applied as CreateSubKey makes the key, and the
                    // key it returns is writable, which the SetValue calls below need.
                    key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\VelbeNor", RegistryKeyPermissionCheck.Default, security);
                    // Writing every default here means the next start finds the key and reads the
                    // same values back through the else branch. A bool written as DWord is stored
                    // as 1 or 0.
                    key.SetValue("StartMinimized", m_startMinimized, RegistryValueKind.DWord);
                    key.SetValue("EnableBlink", m_enableBlink, RegistryValueKind.DWord);
                    key.SetValue("EnablePopup", m_enablePopup, RegistryValueKind.DWord);
                    key.SetValue("EnablePopupLimit", m_enablePopupLimit, RegistryValueKind.DWord);
                    key.SetValue("EnablePopupTimeLimit", m_enablePopupTimeLimit, RegistryValueKind.DWord);
                    key.SetValue("EnablePlaySound", m_enablePlaySound, RegistryValueKind.DWord);
                    key.SetValue("PopupLimit", m_popupLimit, RegistryValueKind.DWord);
                    key.SetValue("PopupTimeLimit", m_popupTimeLimit, RegistryValueKind.DWord);
                    // The folder is the only value stored as a string, so on reading it takes
                    // ToString and no parse.
                    key.SetValue("AppDataFolder", m_appDataFolder, RegistryValueKind.String);
                    key.SetValue("DayLimit", m_dayLimit, RegistryValueKind.DWord);
                    key.SetValue("Locale", m_locale, RegistryValueKind.DWord);
                    key.Close();
                }
                catch (Exception ex)
                {
                    // A failure to create the key is reported but does not stop start-up. The
                    // object keeps its in-memory defaults.
                    System.Windows.Forms.MessageBox.Show("Error on creating registry keys: " + ex.ToString());
                }
            }
            else
            {
                try
                {
                    // Bools are stored as DWord 1 or 0. Any value other than 1 reads as false.
                    m_startMinimized = int.Parse(key.GetValue("StartMinimized", "0").ToString()) == 1;
                    m_enableBlink = int.Parse(key.GetValue("EnableBlink", "1").ToString()) == 1;
                    m_enablePopup = int.Parse(key.GetValue("EnablePopup", "1").ToString()) == 1;
                    m_enablePopupLimit = int.Parse(key.GetValue("EnablePopupLimit", "1").ToString()) == 1;
                    m_enablePopupTimeLimit = int.Parse(key.GetValue("EnablePopupTimeLimit", "0").ToString()) == 1;
                    // A missing value falls back to the same default as a new key.
                    m_enablePlaySound = int.Parse(key.GetValue("EnablePlaySound", "1").ToString()) == 1;
                    // Counts are parsed with no range check, so a stored 0 or negative number is
                    // kept as it is. For example, a DWord 10 comes back from GetValue as an int,
                    // becomes "10" and parses to 10; the string default is used only when the
                    // value is missing.
                    m_popupLimit = int.Parse(key.GetValue("PopupLimit", "10").ToString());
                    m_popupTimeLimit = int.Parse(key.GetValue("PopupTimeLimit", "5").ToString());
                    // The folder read here is neither created nor copied to Program.AppDataPath;
                    // only the AppDataFolder setter does either.
                    m_appDataFolder = key.GetValue("AppDataFolder", Program.AppDataPath).ToString();
                    m_dayLimit = int.Parse(key.GetValue("DayLimit", "0").ToString());
                    m_locale = int.Parse(key.GetValue("Locale", "0").ToString());
                }
                catch (Exception ex)
                {
                    // A parse failure stops reading at the bad value. Settings read earlier keep
                    // the stored value, and later ones keep the defaults.
                    System.Windows.Forms.MessageBox.Show("Error on reading registry keys: " + ex.ToString());
                }
                // Closing after the try means the key is released whether reading finished or
                // stopped at a bad value.
                key.Close();
            }
        }

        public bool StartMinimized
        {
            set 
            {
                m_startMinimized = value;

                // Every setter saves at once. If the key is missing, the new value is kept only
                // for this run.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    // The bool is written as DWord, so it reads back through the == 1 test in the
                    // constructor.
                    key.SetValue("StartMinimized", m_startMinimized, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_startMinimized;
            }
        }

        public bool EnableBlink
        {
            set
            {
                m_enableBlink = value;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("EnableBlink", m_enableBlink, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_enableBlink;
            }
        }

        public bool EnablePopup
        {
            set
            {
                m_enablePopup = value;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("EnablePopup", m_enablePopup, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_enablePopup;
            }
        }

        public bool EnablePopupLimit
        {
            set
            {
                m_enablePopupLimit = value;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("EnablePopupLimit", m_enablePopupLimit, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_enablePopupLimit;
            }
        }

        public bool EnablePopupTimeLimit
        {
            set
            {
                m_enablePopupTimeLimit = value;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("EnablePopupTimeLimit", m_enablePopupTimeLimit, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_enablePopupTimeLimit;
            }
        }

        public bool EnablePlaySound
        {
            set
            {
                m_enablePlaySound = value;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("EnablePlaySound", m_enablePlaySound, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_enablePlaySound;
            }
        }

        /// <summary>
        /// The limit is saved exactly as given; no bounds are checked here or when the constructor
        /// reads it back.
        /// </summary>
        public int PopupLimit
        {
            set
            {
                m_popupLimit = value;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("PopupLimit", m_popupLimit, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_popupLimit;
            }
        }

        /// <summary>
        /// Default 5, saved and read back as an integer like PopupLimit.
        /// </summary>
        public int PopupTimeLimit
        {
            set
            {
                m_popupTimeLimit = value;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("PopupTimeLimit", m_popupTimeLimit, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_popupTimeLimit;
            }
        }

        public string AppDataFolder
        {
            // The folder is created and becomes the global AppDataPath before it is saved, so
            // files written afterward go to the new place.
            set
            {
                m_appDataFolder = value;
                // The directory is created before anything outside this object changes. If
                // creation throws, the field already holds the new path but Program.AppDataPath
                // and the registry keep the old one.
                if (!Directory.Exists(m_appDataFolder))
                    Directory.CreateDirectory(m_appDataFolder);
                // PatrolRid builds its file paths from Program.AppDataPath, so files already in
                // the old folder stay there and later lookups by name search only the new one.
                Program.AppDataPath = m_appDataFolder;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("AppDataFolder", m_appDataFolder, RegistryValueKind.String);
                    key.Close();
                }
            }
            get
            {
                return m_appDataFolder;
            }
        }

        /// <summary>
        /// Stored and returned as given, default 0; nothing in this class interprets it.
        /// </summary>
        public int DayLimit
        {
            set
            {
                m_dayLimit = value;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("DayLimit", m_dayLimit, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_dayLimit;
            }
        }

        /// <summary>
        /// Like DayLimit, an integer with default 0 saved as DWord; its meaning is left to the code
        /// that reads it.
        /// </summary>
        public int Locale
        {
            set
            {
                m_locale = value;

                RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\VelbeNor", true);

                if (key != null)
                {
                    key.SetValue("Locale", m_locale, RegistryValueKind.DWord);
                    key.Close();
                }
            }
            get
            {
                return m_locale;
            }
        }

    }
}
