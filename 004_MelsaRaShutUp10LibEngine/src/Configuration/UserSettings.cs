using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using System.Globalization;
using System.Xml.Serialization;

namespace MelsaRa.ShutUp10.Lib.Engine.Configuration
{
    /// <summary>
    /// The settings of the desktop program for one Windows user, stored as XML by
    /// <see cref="UserSettingsManager"/>.
    /// </summary>
    public class UserSettings
    {
        public enum ColorSchemeEnum
        {
            Default,
            BlueGray,
            GreenRed
        }

        /// <summary>
        /// Whether a menu entry (by its element name) is shown.
        /// </summary>
        public class MenuVisibilityEntry
        {
            public string Name { get; set; } = string.Empty;

            public bool? Value { get; set; }
        }

        // View and appearance
        public MelsaRa.Shared.Lib.Base.Settings.SettingsBase.AppViewModeEnum AppViewMode { get; set; }

        public ColorSchemeEnum ColorScheme { get; set; } = ColorSchemeEnum.Default;

        public bool CloseOnExit { get; set; } = true;

        /// <summary>The UI language as a culture name; empty means the system language.</summary>
        public string Language { get; set; } = string.Empty;

        [XmlIgnore]
        public CultureInfo LanguageCulture
        {
            get
            {
                try
                {
                    return string.IsNullOrEmpty(Language) ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo(Language);
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.CurrentUICulture;
                }
            }
        }

        public bool LogEnabled { get; set; }

        public string WindowPosition { get; set; } = string.Empty;

        public List<MenuVisibilityEntry> MenuVisibility { get; set; } = new();

        // Settings list
        public bool? HideSettings { get; set; }

        public bool? HideBlockedByWindowsSettings { get; set; }

        public bool ShowID { get; set; }

        // Hints and "don't show again"
        public bool DoNotShowEditModeHint { get; set; }

        public bool DoNotShowProductCards { get; set; }

        public bool DoNotShowWindowsInsiderConflictWarning { get; set; }

        public bool DoNotShowNonPolicyRebootHint { get; set; }

        public bool NewsletterSubscribed { get; set; }

        public bool HasCompletedInitialSetup { get; set; }

        public bool BackgroundNotificationShown { get; set; }

        public bool ShowClientServiceMessagesFilter { get; set; }

        // Windows Insider
        public string WindowsInsiderConflictHandledForBuild { get; set; } = string.Empty;

        public bool WindowsInsiderSettingsRelaxed { get; set; }

        // Update check
        public DateTime? LastManualUpdateCheckUtc { get; set; }

        public string? LastSeenUpdateVersion { get; set; }

        // Setting states kept between starts
        public InitialState? CurrentInitialState { get; set; }

        public List<SettingStateEntry>? RecentState { get; set; }

        /// <summary>Settings whose state is re-applied at every start of the program.</summary>
        public List<SettingStateEntry> EnforcedSettings { get; set; } = new();

        /// <summary>Settings whose visibility in the lists the user changed.</summary>
        public List<SettingStateEntry> SettingVisibility { get; set; } = new();

        // Profiles
        public CustomProfiles CustomProfiles { get; set; } = new();

        public string? ActiveProfileId { get; set; }

        public int ActiveProfileDefaultType { get; set; }

        public DateTime? ActiveProfileAppliedAtUtc { get; set; }

        public ActiveProfileOrigin ActiveProfileOrigin { get; set; }

        public string? BaselineProfileId { get; set; }

        public int BaselineDefaultProfileType { get; set; }

        public List<ExternalChangeEntry>? ExternalChanges { get; set; }

        // Notifications
        public List<DateTime>? NotificationHistoryTimestamps { get; set; }
    }
}
