// Stand-in for the string resources of the maker's shared WPF library (MelsaRa.Shared.Lib.UI.Properties.Resources), English.
#nullable disable
namespace MelsaRa.Shared.Lib.UI.Properties {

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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelsaRa.Shared.Lib.UI.Properties.Resources", typeof(Resources).Assembly);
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

        public static string About_WindowsVersion {
            get {
                return ResourceManager.GetString("About_WindowsVersion", resourceCulture);
            }
        }

        public static string WindowsVersion_Edition {
            get {
                return ResourceManager.GetString("WindowsVersion_Edition", resourceCulture);
            }
        }

        public static string WindowsVersion_Version {
            get {
                return ResourceManager.GetString("WindowsVersion_Version", resourceCulture);
            }
        }

        public static string WindowsVersion_OSBuild {
            get {
                return ResourceManager.GetString("WindowsVersion_OSBuild", resourceCulture);
            }
        }

        public static string WindowsVersion_Codename {
            get {
                return ResourceManager.GetString("WindowsVersion_Codename", resourceCulture);
            }
        }

        public static string WindowsVersion_SystemType {
            get {
                return ResourceManager.GetString("WindowsVersion_SystemType", resourceCulture);
            }
        }

        public static string Msg_RestartAsAdmin {
            get {
                return ResourceManager.GetString("Msg_RestartAsAdmin", resourceCulture);
            }
        }

        public static string Msg_RestartAsAdmin_Title {
            get {
                return ResourceManager.GetString("Msg_RestartAsAdmin_Title", resourceCulture);
            }
        }

        public static string Msg_LanguageChangeRestart {
            get {
                return ResourceManager.GetString("Msg_LanguageChangeRestart", resourceCulture);
            }
        }

        public static string Msg_LanguageChangeRestart_Title {
            get {
                return ResourceManager.GetString("Msg_LanguageChangeRestart_Title", resourceCulture);
            }
        }

        public static string MessageBox_DoNotShowAgain {
            get {
                return ResourceManager.GetString("MessageBox_DoNotShowAgain", resourceCulture);
            }
        }

        public static string Title_Administrator {
            get {
                return ResourceManager.GetString("Title_Administrator", resourceCulture);
            }
        }

        public static string Button_OK {
            get {
                return ResourceManager.GetString("Button_OK", resourceCulture);
            }
        }

        public static string Button_Cancel {
            get {
                return ResourceManager.GetString("Button_Cancel", resourceCulture);
            }
        }

        public static string Button_Close {
            get {
                return ResourceManager.GetString("Button_Close", resourceCulture);
            }
        }

        public static string Settings_On {
            get {
                return ResourceManager.GetString("Settings_On", resourceCulture);
            }
        }

        public static string Settings_Off {
            get {
                return ResourceManager.GetString("Settings_Off", resourceCulture);
            }
        }

        public static string About_Title {
            get {
                return ResourceManager.GetString("About_Title", resourceCulture);
            }
        }

        public static string About_Version {
            get {
                return ResourceManager.GetString("About_Version", resourceCulture);
            }
        }

        public static string About_Status_Label {
            get {
                return ResourceManager.GetString("About_Status_Label", resourceCulture);
            }
        }

        public static string About_Status_Installed {
            get {
                return ResourceManager.GetString("About_Status_Installed", resourceCulture);
            }
        }

        public static string About_Status_Portable {
            get {
                return ResourceManager.GetString("About_Status_Portable", resourceCulture);
            }
        }

        public static string About_Status_FortressMode {
            get {
                return ResourceManager.GetString("About_Status_FortressMode", resourceCulture);
            }
        }

        public static string About_Status_BlueCon {
            get {
                return ResourceManager.GetString("About_Status_BlueCon", resourceCulture);
            }
        }

        public static string About_Status_Unknown {
            get {
                return ResourceManager.GetString("About_Status_Unknown", resourceCulture);
            }
        }

        public static string About_InstallPath_Label {
            get {
                return ResourceManager.GetString("About_InstallPath_Label", resourceCulture);
            }
        }

        public static string About_Update_Label {
            get {
                return ResourceManager.GetString("About_Update_Label", resourceCulture);
            }
        }

        public static string About_Update_Available {
            get {
                return ResourceManager.GetString("About_Update_Available", resourceCulture);
            }
        }

        public static string About_Update_UpToDate {
            get {
                return ResourceManager.GetString("About_Update_UpToDate", resourceCulture);
            }
        }

        public static string About_Update_ConnectionError {
            get {
                return ResourceManager.GetString("About_Update_ConnectionError", resourceCulture);
            }
        }

        public static string About_Update_CommunicationError {
            get {
                return ResourceManager.GetString("About_Update_CommunicationError", resourceCulture);
            }
        }

        public static string About_Update_NotChecked {
            get {
                return ResourceManager.GetString("About_Update_NotChecked", resourceCulture);
            }
        }

        public static string About_License_Label {
            get {
                return ResourceManager.GetString("About_License_Label", resourceCulture);
            }
        }

        public static string About_License_Ok {
            get {
                return ResourceManager.GetString("About_License_Ok", resourceCulture);
            }
        }

        public static string About_License_AboutExpiring {
            get {
                return ResourceManager.GetString("About_License_AboutExpiring", resourceCulture);
            }
        }

        public static string About_License_Expired {
            get {
                return ResourceManager.GetString("About_License_Expired", resourceCulture);
            }
        }

        public static string About_License_None {
            get {
                return ResourceManager.GetString("About_License_None", resourceCulture);
            }
        }

        public static string About_License_EndTime {
            get {
                return ResourceManager.GetString("About_License_EndTime", resourceCulture);
            }
        }

        public static string About_License_SerialNo {
            get {
                return ResourceManager.GetString("About_License_SerialNo", resourceCulture);
            }
        }

        public static string About_Button_CheckForUpdates {
            get {
                return ResourceManager.GetString("About_Button_CheckForUpdates", resourceCulture);
            }
        }

        public static string About_Button_Register {
            get {
                return ResourceManager.GetString("About_Button_Register", resourceCulture);
            }
        }

        public static string About_Button_RevokeLicense {
            get {
                return ResourceManager.GetString("About_Button_RevokeLicense", resourceCulture);
            }
        }

        public static string About_Button_CopySupportInfo {
            get {
                return ResourceManager.GetString("About_Button_CopySupportInfo", resourceCulture);
            }
        }

        public static string About_Button_HomePage {
            get {
                return ResourceManager.GetString("About_Button_HomePage", resourceCulture);
            }
        }

        public static string About_RevokeLicense_Confirm {
            get {
                return ResourceManager.GetString("About_RevokeLicense_Confirm", resourceCulture);
            }
        }

        public static string About_SupportInfo_Copied {
            get {
                return ResourceManager.GetString("About_SupportInfo_Copied", resourceCulture);
            }
        }

        public static string Settings_General_Title {
            get {
                return ResourceManager.GetString("Settings_General_Title", resourceCulture);
            }
        }

        public static string Settings_General_Language {
            get {
                return ResourceManager.GetString("Settings_General_Language", resourceCulture);
            }
        }

        public static string Settings_General_ViewMode {
            get {
                return ResourceManager.GetString("Settings_General_ViewMode", resourceCulture);
            }
        }

        public static string Settings_ViewMode_System {
            get {
                return ResourceManager.GetString("Settings_ViewMode_System", resourceCulture);
            }
        }

        public static string Settings_ViewMode_Light {
            get {
                return ResourceManager.GetString("Settings_ViewMode_Light", resourceCulture);
            }
        }

        public static string Settings_ViewMode_Dark {
            get {
                return ResourceManager.GetString("Settings_ViewMode_Dark", resourceCulture);
            }
        }

        public static string Settings_Log_Title {
            get {
                return ResourceManager.GetString("Settings_Log_Title", resourceCulture);
            }
        }

        public static string Settings_Log_Enabled {
            get {
                return ResourceManager.GetString("Settings_Log_Enabled", resourceCulture);
            }
        }

        public static string Settings_Log_Location {
            get {
                return ResourceManager.GetString("Settings_Log_Location", resourceCulture);
            }
        }

        public static string Settings_Log_OpenFolder {
            get {
                return ResourceManager.GetString("Settings_Log_OpenFolder", resourceCulture);
            }
        }

        public static string Install_Stage_Starting {
            get {
                return ResourceManager.GetString("Install_Stage_Starting", resourceCulture);
            }
        }

        public static string Install_Stage_Installing {
            get {
                return ResourceManager.GetString("Install_Stage_Installing", resourceCulture);
            }
        }

        public static string Install_Stage_Finished {
            get {
                return ResourceManager.GetString("Install_Stage_Finished", resourceCulture);
            }
        }
    }
}
