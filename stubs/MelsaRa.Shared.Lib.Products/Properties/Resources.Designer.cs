// Stand-in for the string resources of the maker's product-cards library (MelsaRa.Shared.Lib.Products.Properties.Resources), English.
#nullable disable
namespace MelsaRa.Shared.Lib.Products.Properties {

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.Shared.Lib.Products.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string ProductCards_Title {
            get {
                return ResourceManager.GetString("ProductCards_Title", resourceCulture);
            }
        }

        public static string ProductCards_Description {
            get {
                return ResourceManager.GetString("ProductCards_Description", resourceCulture);
            }
        }

        public static string ProductCards_Browse_Title {
            get {
                return ResourceManager.GetString("ProductCards_Browse_Title", resourceCulture);
            }
        }

        public static string ProductCards_Browse_Description {
            get {
                return ResourceManager.GetString("ProductCards_Browse_Description", resourceCulture);
            }
        }

        public static string ProductCards_Newsletter_Subscribe {
            get {
                return ResourceManager.GetString("ProductCards_Newsletter_Subscribe", resourceCulture);
            }
        }

        public static string ProductCards_DoNotShowAgain {
            get {
                return ResourceManager.GetString("ProductCards_DoNotShowAgain", resourceCulture);
            }
        }

        public static string ProductCards_Close {
            get {
                return ResourceManager.GetString("ProductCards_Close", resourceCulture);
            }
        }
    }
}
