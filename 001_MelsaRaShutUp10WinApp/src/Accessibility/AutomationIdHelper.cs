using System;

namespace MelsaRa.ShutUp10.WinApp.Accessibility
{
    /// <summary>
    /// Builds stable AutomationProperties.AutomationId strings for UI tests.
    /// Pattern: dot-separated segments, Client–Layer–Area–Element (+ optional instance).
    /// </summary>
    public static class AutomationIdHelper
    {
        /// <summary>
        /// Segments are joined with this separator; a segment that itself holds a dot adds further
        /// levels to the path.
        /// </summary>
        private const string Separator = ".";

        /// <summary>Main application window root.</summary>
        public const string MainWindow = "MainWindow";

        /// <summary>Settings dialog window root.</summary>
        public const string SettingsDialog = "SettingsDialog";

        /// <summary>First-start short guide dialog.</summary>
        public const string ShortGuideDialog = "ShortGuideDialog";

        /// <summary>System reboot dialog for non-policy settings.</summary>
        public const string RebootDialog = "RebootDialog";

        /// <summary>License connection close hint (existing control id).</summary>
        public const string AppCloseHintDialog = "AppCloseHintDialog";

        /// <summary>Why-stronger dialog.</summary>
        public const string WhyBiggerDialog = "WhyBiggerDialog";

        /// <summary>Main window internal system menu bar.</summary>
        public const string MainMenu = "Main.Menu";

        /// <summary>Main settings list container.</summary>
        public const string MainSettingsList = "Main.SettingsList";

        /// <summary>Main tab bar.</summary>
        public const string MainTabs = "Main.Tabs";

        /// <summary>Main status bar summary region.</summary>
        public const string MainStatusBar = "Main.StatusBar";

        /// <summary>Main filter toggle buttons region.</summary>
        public const string MainFilter = "Main.Filter";

        /// <summary>
        /// Builds an id from ordered segments.
        /// </summary>
        /// <param name="segments">At least one non-empty segment.</param>
        /// <returns>Dot-separated automation id.</returns>
        public static string Build(params string[] segments)
        {
            // Only a null or empty array is rejected; empty or null segments are joined as they
            // are and produce adjacent separators.
            if (segments == null || segments.Length == 0)
                throw new ArgumentException("At least one segment is required.", nameof(segments));

            // With the settings list prefix, setting "X" gives "Main.SettingsList.SettingItem.X"
            // for the row and the same plus ".Toggle" for its switch.
            return string.Join(Separator, segments);
        }

        /// <summary>
        /// Setting row root (localized name). Prefer for ListView item and name label.
        /// </summary>
        /// <param name="settingId">Setting ID.</param>
        public static string ForSettingItem(string settingId) => Build(MainSettingsList, "SettingItem", settingId ?? string.Empty);

        /// <summary>
        /// Per-setting toggle (stable without locale).
        /// </summary>
        /// <param name="settingId">Setting ID.</param>
        public static string ForSettingToggle(string settingId) => Build(MainSettingsList, "SettingItem", settingId ?? string.Empty, "Toggle");

        /// <summary>
        /// Any main menu item by dot path (e.g. Edit.Cut, Language.german).
        /// </summary>
        /// <param name="menuPath">Path below Main.Menu.</param>
        public static string ForMenuItem(string menuPath) => Build(MainMenu, menuPath ?? string.Empty);

        /// <summary>
        /// Any category tab by TabItem name (e.g. CatPrivacy2).
        /// </summary>
        /// <param name="tabName">WPF Name of the TabItem.</param>
        public static string ForTab(string tabName) => Build(MainTabs, tabName ?? string.Empty);
    }
}
