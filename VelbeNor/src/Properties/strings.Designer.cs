namespace VelbeNor.Properties {
    /// <summary>
    /// A strongly-typed resource class for strings.resx, the texts of the forms.
    /// </summary>
    internal class strings {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal strings() {
        }

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("VelbeNor.Properties.strings", typeof(strings).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string frmCustomerLabelDisableWarning1 {
            get { return ResourceManager.GetString("frmCustomerLabelDisableWarning1", resourceCulture); }
        }

        internal static string frmCustomerLabelDisableWarning2 {
            get { return ResourceManager.GetString("frmCustomerLabelDisableWarning2", resourceCulture); }
        }

        internal static string frmMainTitle {
            get { return ResourceManager.GetString("frmMainTitle", resourceCulture); }
        }

        internal static string frmMainMenuCustomers {
            get { return ResourceManager.GetString("frmMainMenuCustomers", resourceCulture); }
        }

        internal static string frmMainMenuSettings {
            get { return ResourceManager.GetString("frmMainMenuSettings", resourceCulture); }
        }

        internal static string frmMainColumnCustomer {
            get { return ResourceManager.GetString("frmMainColumnCustomer", resourceCulture); }
        }

        internal static string frmMainColumnDescription {
            get { return ResourceManager.GetString("frmMainColumnDescription", resourceCulture); }
        }

        internal static string frmMainColumnImage {
            get { return ResourceManager.GetString("frmMainColumnImage", resourceCulture); }
        }

        internal static string frmMainColumnTime {
            get { return ResourceManager.GetString("frmMainColumnTime", resourceCulture); }
        }

        internal static string frmMainColumnType {
            get { return ResourceManager.GetString("frmMainColumnType", resourceCulture); }
        }

        internal static string frmMainColumnObject {
            get { return ResourceManager.GetString("frmMainColumnObject", resourceCulture); }
        }

        internal static string frmMainStatusNotRegistered {
            get { return ResourceManager.GetString("frmMainStatusNotRegistered", resourceCulture); }
        }

        internal static string frmMainStatusRegistered {
            get { return ResourceManager.GetString("frmMainStatusRegistered", resourceCulture); }
        }

        internal static string frmMainUpdateQuestion {
            get { return ResourceManager.GetString("frmMainUpdateQuestion", resourceCulture); }
        }


        internal static string frmPopupTitle {
            get { return ResourceManager.GetString("frmPopupTitle", resourceCulture); }
        }

        internal static string frmSettingsTitle {
            get { return ResourceManager.GetString("frmSettingsTitle", resourceCulture); }
        }

        internal static string frmSettingsStartMinimized {
            get { return ResourceManager.GetString("frmSettingsStartMinimized", resourceCulture); }
        }

        internal static string frmSettingsEnableBlink {
            get { return ResourceManager.GetString("frmSettingsEnableBlink", resourceCulture); }
        }

        internal static string frmSettingsEnablePlaySound {
            get { return ResourceManager.GetString("frmSettingsEnablePlaySound", resourceCulture); }
        }

        internal static string frmSettingsEnablePopup {
            get { return ResourceManager.GetString("frmSettingsEnablePopup", resourceCulture); }
        }

        internal static string frmSettingsEnablePopupLimit {
            get { return ResourceManager.GetString("frmSettingsEnablePopupLimit", resourceCulture); }
        }

        internal static string frmSettingsEnablePopupTimeLimit {
            get { return ResourceManager.GetString("frmSettingsEnablePopupTimeLimit", resourceCulture); }
        }

        internal static string frmSettingsDayLimit {
            get { return ResourceManager.GetString("frmSettingsDayLimit", resourceCulture); }
        }

        internal static string frmSettingsAppDataFolder {
            get { return ResourceManager.GetString("frmSettingsAppDataFolder", resourceCulture); }
        }

        internal static string frmSettingsLocale {
            get { return ResourceManager.GetString("frmSettingsLocale", resourceCulture); }
        }

        internal static string frmSettingsLocaleSystem {
            get { return ResourceManager.GetString("frmSettingsLocaleSystem", resourceCulture); }
        }

        internal static string frmSettingsOK {
            get { return ResourceManager.GetString("frmSettingsOK", resourceCulture); }
        }

        internal static string frmSettingsCancel {
            get { return ResourceManager.GetString("frmSettingsCancel", resourceCulture); }
        }
    }
}
