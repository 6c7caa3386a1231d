namespace VelbeNor.Properties {
    /// <summary>
    /// A strongly-typed resource class for Resources.resx: Woop_Woop, the alert sound.
    /// </summary>
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("VelbeNor.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static global::System.IO.UnmanagedMemoryStream Woop_Woop {
            get { return ResourceManager.GetStream("Woop_Woop", resourceCulture); }
        }
    }
}
