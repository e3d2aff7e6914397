namespace MelsaRa.ShutUp10.WinApp.Properties {
    
    
    /// <summary>
    ///   A strongly-typed resource class for the setting names and descriptions (Settings.resx).
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Settings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Settings() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.ShutUp10.WinApp.Properties.Settings", typeof(Settings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string _Hint_Policy {
            get {
                return ResourceManager.GetString("_Hint_Policy", resourceCulture);
            }
        }

        public static string _Hint_IsNotAvailableOnAllSystems {
            get {
                return ResourceManager.GetString("_Hint_IsNotAvailableOnAllSystems", resourceCulture);
            }
        }

        public static string _Hint_SystemRebootRequired {
            get {
                return ResourceManager.GetString("_Hint_SystemRebootRequired", resourceCulture);
            }
        }

        public static string _Hint_HybridModeSuppressed {
            get {
                return ResourceManager.GetString("_Hint_HybridModeSuppressed", resourceCulture);
            }
        }
    }
}
