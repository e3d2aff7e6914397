// Stand-in for the string resources of the maker's registration library (MelsaRa.License.RegWizardLib.Properties.Resources), English.
#nullable disable
namespace MelsaRa.License.RegWizardLib.Properties {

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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.License.RegWizardLib.Properties.Resources", typeof(Resources).Assembly);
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

        public static string Message_InvalidLicenseNoInternet_Text {
            get {
                return ResourceManager.GetString("Message_InvalidLicenseNoInternet_Text", resourceCulture);
            }
        }

        public static string Message_InvalidLicenseNoInternet_Title {
            get {
                return ResourceManager.GetString("Message_InvalidLicenseNoInternet_Title", resourceCulture);
            }
        }

        public static string RegWizard_Title {
            get {
                return ResourceManager.GetString("RegWizard_Title", resourceCulture);
            }
        }

        public static string RegWizard_NoLicense {
            get {
                return ResourceManager.GetString("RegWizard_NoLicense", resourceCulture);
            }
        }

        public static string RegWizard_Licensed {
            get {
                return ResourceManager.GetString("RegWizard_Licensed", resourceCulture);
            }
        }

        public static string RegWizard_SerialNo_Label {
            get {
                return ResourceManager.GetString("RegWizard_SerialNo_Label", resourceCulture);
            }
        }

        public static string RegWizard_Register {
            get {
                return ResourceManager.GetString("RegWizard_Register", resourceCulture);
            }
        }

        public static string RegWizard_CannotRegister {
            get {
                return ResourceManager.GetString("RegWizard_CannotRegister", resourceCulture);
            }
        }

        public static string RegWizard_BuyNow {
            get {
                return ResourceManager.GetString("RegWizard_BuyNow", resourceCulture);
            }
        }

        public static string RegWizard_HomePage {
            get {
                return ResourceManager.GetString("RegWizard_HomePage", resourceCulture);
            }
        }

        public static string RegWizard_Close {
            get {
                return ResourceManager.GetString("RegWizard_Close", resourceCulture);
            }
        }

        public static string TrialBar_DaysLeft {
            get {
                return ResourceManager.GetString("TrialBar_DaysLeft", resourceCulture);
            }
        }

        public static string TrialBar_Overdue {
            get {
                return ResourceManager.GetString("TrialBar_Overdue", resourceCulture);
            }
        }

        public static string TrialBar_RegisterNow {
            get {
                return ResourceManager.GetString("TrialBar_RegisterNow", resourceCulture);
            }
        }
    }
}
