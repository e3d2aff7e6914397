/*
 * Builds the application's settings dialog on top of a shared settings model. The constructor
 * copies user settings into private fields, and BuildPages wires each page control to those fields
 * through getter and setter lambdas. The notifications, enforcement and autostart builders also
 * take a snapshot of the global and autostart values. When the model raises Committing, Commit
 * writes the user settings back directly. Global settings go through GlobalServiceManager, but
 * only when the service is available and a value differs from its snapshot;
 * Globals.GlobalSettingsManager is then reloaded. After ShowDialog returns, the caller reads
 * AppViewModeChanged, LanguageChanged and RestartAsAdminRequested to decide on follow-up work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Service.Lib;

namespace MelsaRa.ShutUp10.WinApp.UI.Dialogs
{
    /// <summary>
    /// Holds the working copies that every page edits. Nothing reaches user or global settings
    /// until Commit runs, so cancelling the dialog leaves all stored values as they were.
    /// </summary>
    public sealed class SettingsDialog
    {
        // ============================================================
        // General
        // ============================================================
        private MelsaRa.Shared.Lib.UI.Settings.GeneralSettingsPage? _general;

        /// <summary>
        /// Working copies of the general-page values, seeded in the constructor and edited through
        /// GeneralAdapter and the blue-gray toggle.
        /// </summary>
        private string _language;
        private SettingsBase.AppViewModeEnum _appViewMode;
        private bool _useBlueGrayButtons;

        // ============================================================
        // Page identifiers
        // ============================================================
        private const string PageNotifications = "notifications";
        /// <summary>
        /// Page identifiers are passed as the first argument of each SettingsPage.
        /// </summary>
        private const string PageEnforcement = "enforcement";
        private const string PageAutostart = "autostart";
        private const string PageAdvanced = "advanced";

        // ============================================================
        // Notifications
        // ============================================================
        private NotificationSettings? _notificationsOriginal;
        /// <summary>
        /// Holds the inverse of UserSettings.CloseOnExit: true here means closing the window keeps
        /// the app in the tray.
        /// </summary>
        private bool _trayMinimize;
        /// <summary>
        /// Snapshot taken in BuildEnforcementPage; the service is called only when _hybridMode ends
        /// up different from it.
        /// </summary>
        private bool _hybridModeOriginal;
        private bool _hybridMode;
        private bool _logEnabled;
        /// <summary>
        /// Snapshot of the mode at build time. It is used for change detection in
        /// CommitAutostartSettings and also in the mode choice's EnabledWhen.
        /// </summary>
        private AutostartMode _autostartOriginal;
        private AutostartMode _autostart;
        /// <summary>
        /// Starts as an empty instance so it is never null; BuildNotificationsPage replaces it with
        /// a clone of the global settings.
        /// </summary>
        private NotificationSettings _notifications = new();

        /// <summary>
        /// Choices for the notification aggregation interval, in seconds.
        /// </summary>
        private static readonly int[] AggregationIntervalValues = [1, 2, 5, 10, 15, 30, 60, 120];
        /// <summary>
        /// Volume auto-suppression threshold.
        /// </summary>
        private static readonly int[] SuppressionThresholdValues = [1, 2, 3, 5, 10, 15, 20];
        /// <summary>
        /// Choices for the auto-suppression window, in minutes.
        /// </summary>
        private static readonly int[] SuppressionWindowValues = [1, 2, 5, 10, 15, 30, 60];
        /// <summary>
        /// Choices for the cooldown between repeated notifications, in minutes.
        /// </summary>
        private static readonly int[] PerSettingCooldownValues = [60, 120, 180, 360, 720, 1440];

        /// <summary>
        /// Set only in Commit, and only when the general page reports a view-mode change.
        /// </summary>
        public bool AppViewModeChanged { get; private set; }

        /// <summary>
        /// Set only in Commit, and only when the general page reports a language change.
        /// </summary>
        public bool LanguageChanged { get; private set; }

        /// <summary>
        /// Set by RestartAsAdmin after the user confirms; it stays false when the dialog is closed
        /// any other way.
        /// </summary>
        public bool RestartAsAdminRequested { get; private set; }

        /// <summary>
        /// The shared dialog renders this model; every page and the Committing handler hang off it.
        /// </summary>
        private readonly SettingsModel _model = new();

        // ============================================================
        // Constructor — seed the view-model, build the pages
        // ============================================================
        public SettingsDialog()
        {
            // Seeds the working fields from the live user settings; Commit later writes them back
            // to the same object.
            var user = AppConfig.UserSettingsManager.UserSettings;

            this._language = user.Language;
            this._appViewMode = user.AppViewMode;
            this._useBlueGrayButtons = user.ColorScheme == UserSettings.ColorSchemeEnum.BlueGray;
            // Inverted on load and again in Commit, so a CloseOnExit of true shows as the tray
            // toggle switched off.
            this._trayMinimize = !user.CloseOnExit;
            this._logEnabled = user.LogEnabled;

            this._model.Title = Properties.Resources.SettingsDialog_Title;
            // MinHeight equals Height, so the dialog opens at its minimum height and can only grow
            // vertically.
            this._model.HelpID = 102;
            this._model.Width = 900;
            this._model.Height = 640;
            this._model.MinWidth = 800;
            this._model.MinHeight = 640;

            // BuildPages must run before Commit can be meaningful, because it captures the
            // snapshots that each Commit step compares against.
            this.BuildPages();

            // By the time Committing fires, the control setters have already pushed every edit
            // into the fields that Commit reads.
            this._model.Committing += (_, _) => this.Commit();
        }

        /// <summary>
        /// True when the dialog was left via OK.
        /// </summary>
        public bool ShowDialog(Window owner) => MelsaRa.Shared.Lib.UI.Settings.SettingsDialog.Show(this._model, owner);



        // ============================================================
        // Page construction
        // ============================================================
        private void BuildPages()
        {
            // ----------------------------------------------------------------
            // General.
            // ----------------------------------------------------------------
            this._general = this._model.AddGeneralPage(
                new GeneralAdapter(this),
                SharedGlobals.Localizations,
                new GeneralSettingsPageOptions
                {
                    ViewModes = GeneralSettingsPage.AllViewModes
                });

            // The shared general page receives one extra group, the blue-gray button toggle,
            // backed by _useBlueGrayButtons.
            var general = this._general.Page;
            general.AddGroup(new SettingsToggle
            {
                Key = "general.bluegraybuttons",
                Title = Properties.Resources.Settings_View_UseBlueGrayButtons,
                Description = Properties.Resources.Settings_View_UseBlueGrayButtons_Hint,
                Getter = () => this._useBlueGrayButtons,
                Setter = v => this._useBlueGrayButtons = v
            });

            // ----------------------------------------------------------------
            // Notifications. One page: the master toggle, the opt-in
            // notification history, and the four interval choices.
            // ----------------------------------------------------------------
            this._model.Pages.Add(this.BuildNotificationsPage());

            // ----------------------------------------------------------------
            // Enforcement. Hybrid Mode and the suppression reset.
            // ----------------------------------------------------------------
            this._model.Pages.Add(this.BuildEnforcementPage());

            // ----------------------------------------------------------------
            // Autostart. Applied in Commit().
            // ----------------------------------------------------------------
            this._model.Pages.Add(this.BuildAutostartPage());

            // ----------------------------------------------------------------
            // Advanced.
            // ----------------------------------------------------------------
            this._model.Pages.Add(this.BuildAdvancedPage());

            // ----------------------------------------------------------------
            // Log. Not offered for BlueCon or Fortress mode.
            // ----------------------------------------------------------------
            if (!SharedConfig.IsBlueCon && !SharedConfig.IsFortressMode)
            {
                // The log page edits _logEnabled through LogAdapter; it is added only when neither
                // the BlueCon nor the Fortress flag is set.
                this._model.AddLogPage(new LogAdapter(this), new LogSettingsPageOptions
                {
                    LogDescription = Properties.Resources.Settings_LoggingHint,
                    LogLocation = SharedConfig.LoggingPath
                });
            }
        }

        /// <summary>
        /// Writes every page back to the user settings and, through the
        /// service, to the global settings.
        /// </summary>
        private void Commit()
        {
            // The user-setting fields are written every time, changed or not; only the view mode
            // and the language are gated on change flags.
            var user = AppConfig.UserSettingsManager.UserSettings;

            user.LogEnabled = this._logEnabled;

            // Maps the toggle to a color scheme: true gives BlueGray, false gives GreenRed.
            user.ColorScheme = this._useBlueGrayButtons
                ? UserSettings.ColorSchemeEnum.BlueGray
                : UserSettings.ColorSchemeEnum.GreenRed;

            user.CloseOnExit = !this._trayMinimize;

            // A null _general counts as no change. The view mode is written only when the page
            // flags a change, which also raises AppViewModeChanged for the caller.
            if(this._general?.ViewModeChanged ?? false)
            {
                user.AppViewMode = this._appViewMode;
                this.AppViewModeChanged = true;
            }

            if(this._general?.LanguageChanged ?? false)
            {
                user.Language = this._language;
                this.LanguageChanged = true;
            }

            // Each of these three steps checks its own preconditions and returns early, so calling
            // all of them is harmless when nothing changed.
            this.CommitNotificationSettings();
            this.CommitEnforcementSettings();
            this.CommitAutostartSettings();
        }







        // ============================================================
        // Icons
        // ============================================================
        private static string Glyph(int codePoint) => ((char)codePoint).ToString();

        // ============================================================
        // Service-backed pages
        // ============================================================

        private static bool ServiceAvailable() => Globals.IsServiceAvailable;

        /// <summary>
        /// Shown on pages that need the background service. Hidden once the
        /// service is available.
        /// </summary>
        private static SettingsNote BuildServiceRequiredNote(string text)
        {
            // Error-severity note that shows only while the background service is unavailable and
            // hides once Globals reports it available.
            return new SettingsNote
            {
                Text = text,
                Severity = SettingsNoteSeverity.Error,
                VisibleWhen = () => !ServiceAvailable()
            };
        }

        /// <summary>
        /// Builds the notifications page and takes the snapshot that CommitNotificationSettings
        /// compares against.
        /// </summary>
        private SettingsPage BuildNotificationsPage()
        {
            // The snapshot is null when either the manager or its global settings is null.
            this._notificationsOriginal = Globals.GlobalSettingsManager?.GlobalSettings?.NotificationSettings;
            // The controls edit a clone, so the original stays untouched for comparison. When
            // there is no original, defaults are edited, but the commit is then skipped.
            this._notifications = (NotificationSettings?)this._notificationsOriginal?.Clone() ?? new NotificationSettings();

            var page = new SettingsPage(PageNotifications, Properties.Resources.Settings_Tab_Notifications, Glyph(0xEA8F));
            page.AddParagraph(Properties.Resources.Settings_Tab_Notifications_Info);
            page.Add(BuildServiceRequiredNote(Properties.Resources.Settings_Notifications_ServiceRequired));

            page.AddGroup(
            [
                new SettingsToggle
                {
                    // Both toggles, like the interval choices, are disabled while the service is
                    // unavailable, because their values can only be saved through it.
                    Key = "notifications.enabled",
                    Title = Properties.Resources.Settings_Notifications_Enabled,
                    Description = Properties.Resources.Settings_Notifications_Enabled_Hint,
                    Getter = () => this._notifications.Enabled,
                    Setter = v => this._notifications.Enabled = v,
                    EnabledWhen = ServiceAvailable,
                },
                new SettingsToggle
                {
                    Key = "notifications.persisthistory",
                    Title = Properties.Resources.Settings_Notifications_PersistHistory,
                    Description = Properties.Resources.Settings_Notifications_PersistHistory_Hint,
                    Getter = () => this._notifications.PersistNotificationHistory,
                    Setter = v => this._notifications.PersistNotificationHistory = v,
                    EnabledWhen = ServiceAvailable,
                },
            ]);

            // Each choice reads and writes one numeric field of the cloned notification settings;
            // the threshold is shown without a unit format.
            page.AddGroup(
            [
                BuildIntervalChoice("notifications.aggregation", Properties.Resources.Settings_Notifications_AggregationInterval, Properties.Resources.Settings_Notifications_AggregationInterval_Hint,
                    AggregationIntervalValues, Properties.Resources.Settings_Notifications_Seconds, () => this._notifications.AggregationIntervalSeconds, v => this._notifications.AggregationIntervalSeconds = v),
                BuildIntervalChoice("notifications.suppressionthreshold", Properties.Resources.Settings_Notifications_SuppressionThreshold, Properties.Resources.Settings_Notifications_SuppressionThreshold_Hint,
                    SuppressionThresholdValues, null, () => this._notifications.SuppressionThreshold, v => this._notifications.SuppressionThreshold = v),
                BuildIntervalChoice("notifications.suppressionwindow", Properties.Resources.Settings_Notifications_SuppressionWindow, Properties.Resources.Settings_Notifications_SuppressionWindow_Hint,
                    SuppressionWindowValues, Properties.Resources.Settings_Notifications_Minutes, () => this._notifications.SuppressionWindowMinutes, v => this._notifications.SuppressionWindowMinutes = v),
                BuildIntervalChoice("notifications.persettingcooldown", Properties.Resources.Settings_Notifications_PerSettingCooldown, Properties.Resources.Settings_Notifications_PerSettingCooldown_Hint,
                    PerSettingCooldownValues, Properties.Resources.Settings_Notifications_Minutes, () => this._notifications.PerSettingCooldownMinutes, v => this._notifications.PerSettingCooldownMinutes = v),
            ]);

            return page;
        }

        /// <summary>
        /// One interval choice. The fallback is the largest candidate at or below the stored
        /// value, or the first candidate when none is.
        /// </summary>
        private static SettingsChoice BuildIntervalChoice(string key, string title, string description, int[] values, string? format, Func<int> getter, Action<int> setter)
        {
            // The stored value is read once, at build time, only to compute the fallback.
            int stored = getter();

            // For example, with the aggregation values [1, 2, 5, 10, ...] a stored 7 gives a
            // fallback of 5, and a stored 0 matches nothing and falls back to values[0], which is
            // 1.
            var choice = new SettingsChoice
            {
                Key = key,
                Title = title,
                Description = description,
                FallbackValue = values.LastOrDefault(v => v <= stored, values[0]),
                Getter = () => getter(),
                Setter = value =>
                {
                    // Values that are not int are ignored, so the field keeps its previous number.
                    if(value is int selected)
                    {
                        setter(selected);
                    }
                },
                EnabledWhen = ServiceAvailable
            };

            foreach(var value in values)
            {
                // Without a format, the number is shown in current-culture digits; otherwise the
                // resource format string receives the number as its argument.
                choice.Add(value, format == null ? value.ToString(System.Globalization.CultureInfo.CurrentCulture) : string.Format(System.Globalization.CultureInfo.CurrentCulture, format, value));
            }

            return choice;
        }

        private void CommitNotificationSettings()
        {
            // Nothing is sent when the service is unavailable or when there was no original to
            // compare against.
            if(!ServiceAvailable() || this._notificationsOriginal == null)
            {
                return;
            }

            var original = this._notificationsOriginal;
            var updated = this._notifications;

            // Only these six fields decide whether the settings changed; if all of them match the
            // snapshot, the service is not called.
            var changed = updated.Enabled != original.Enabled
                || updated.PersistNotificationHistory != original.PersistNotificationHistory
                || updated.AggregationIntervalSeconds != original.AggregationIntervalSeconds
                || updated.SuppressionThreshold != original.SuppressionThreshold
                || updated.SuppressionWindowMinutes != original.SuppressionWindowMinutes
                || updated.PerSettingCooldownMinutes != original.PerSettingCooldownMinutes;

            if(!changed)
            {
                return;
            }

            // The whole updated object is sent; reloading afterwards makes Globals reflect what
            // the service now holds.
            GlobalServiceManager.UpdateNotificationSettings(updated);
            Globals.GlobalSettingsManager?.Load();
        }

        private static System.Collections.Generic.List<string>? SuppressedSettings()
        {
            // Returns null when the manager or its global settings is missing.
            return Globals.GlobalSettingsManager?.GlobalSettings?.HybridModeSuppressedSettings;
        }

        private static bool HasSuppressedSettings()
        {
            var suppressedKeys = SuppressedSettings();
            // A null list and an empty list both count as having no suppressions.
            return suppressedKeys != null && suppressedKeys.Count > 0;
        }

        private static void ResetSuppressions(MelsaRa.Shared.Lib.UI.Settings.ISettingsDialogHost host)
        {
            var suppressedKeys = SuppressedSettings();

            // Re-checked here because the button can be invoked after the list changed since the
            // page was built.
            if(suppressedKeys == null || suppressedKeys.Count == 0)
            {
                return;
            }

            // The user confirms before anything is cleared; the prompt lists the distinct setting
            // names.
            var result = MessageBoxEx.Show(
                string.Format(Properties.Resources.Settings_Enforcement_ResetSuppressions_Confirm, BuildSuppressedSettingsList(suppressedKeys)),
                Properties.Resources.SettingsDialog_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if(result != MessageBoxResult.Yes)
            {
                return;
            }

            // Any result other than true is treated as a failure and shows the warning.
            if(GlobalServiceManager.ClearHybridModeSuppressions() == true)
            {
                // The settings are reloaded before the host refreshes, so anything re-read during
                // the refresh, such as the reset button's EnabledWhen and Explain, sees the
                // cleared list.
                Globals.GlobalSettingsManager?.Load();
                host.Refresh();
                MessageBoxEx.Show(Properties.Resources.Settings_Enforcement_ResetSuppressions_Success, Properties.Resources.SettingsDialog_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBoxEx.Show(Properties.Resources.Settings_Enforcement_ResetSuppressions_Failed, Properties.Resources.SettingsDialog_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Join the suppressed setting names for the confirmation prompt;
        /// keys are "name|version" or a bare name, and only the name is
        /// useful to a user. Long lists are capped so the prompt stays a
        /// prompt rather than a wall of text.
        /// </summary>
        private static string BuildSuppressedSettingsList(System.Collections.Generic.List<string> suppressedKeys)
        {
            // Capacity matches the key count, which is the upper bound on the number of distinct
            // names.
            var names = new System.Collections.Generic.List<string>(suppressedKeys.Count);

            foreach(var key in suppressedKeys)
            {
                // A key "Foo|2" yields "Foo", and a bare "Foo" stays "Foo"; "Foo|1" and "Foo|2"
                // therefore collapse to a single entry.
                var separator = key.IndexOf('|');
                var name = separator >= 0 ? key[..separator] : key;

                if(!names.Contains(name))
                {
                    names.Add(name);
                }
            }

            // With 7 distinct names, the first 5 are joined and the remainder 2 is passed to the
            // MoreSettings format. With 5 or fewer names the remainder is zero or negative, and no
            // suffix is added.
            const int MaxShown = 5;
            var result = string.Join(", ", names.Take(MaxShown));
            var remainder = names.Count - MaxShown;

            if(remainder > 0)
            {
                result += string.Format(Properties.Resources.Settings_Enforcement_ResetSuppressions_MoreSettings, remainder);
            }

            return result;
        }

        private void CommitEnforcementSettings()
        {
            // Hybrid Mode can only be changed through the service, so the step is skipped when the
            // service is unavailable.
            if(!ServiceAvailable())
            {
                return;
            }

            if(this._hybridMode == this._hybridModeOriginal)
            {
                return;
            }

            // Reloading after the call keeps Globals in step with the value the service now holds.
            GlobalServiceManager.SetHybridMode(this._hybridMode);
            Globals.GlobalSettingsManager?.Load();
        }

        private SettingsPage BuildEnforcementPage()
        {
            // An unknown state counts as off, and the working value starts equal to the snapshot.
            this._hybridModeOriginal = Globals.GlobalSettingsManager?.GlobalSettings?.HybridModeEnabled ?? false;
            this._hybridMode = this._hybridModeOriginal;

            var page = new SettingsPage(PageEnforcement, Properties.Resources.Settings_Tab_Enforcement, Glyph(0xEA18));
            page.AddParagraph(Properties.Resources.Settings_Tab_Enforcement_Info);
            page.Add(BuildServiceRequiredNote(Properties.Resources.Settings_Enforcement_ServiceRequired));

            page.AddGroup(
            [
                new SettingsToggle
                {
                    // Backed by _hybridMode; the change takes effect only at commit time.
                    Key = "enforcement.hybridmode",
                    Title = Properties.Resources.Settings_Enforcement_HybridMode,
                    Description = Properties.Resources.Settings_Enforcement_HybridMode_Hint,
                    Getter = () => this._hybridMode,
                    Setter = v => this._hybridMode = v,
                    EnabledWhen = ServiceAvailable
                }
            ]);

            page.AddGroup(
            [
                new SettingsAction
                {
                    // The reset acts immediately through the service, not at commit time. The
                    // button is enabled only when the service is available and suppressions exist.
                    // Explain returns null while the service is unavailable, since the note
                    // already covers that case, and null while suppressions exist; otherwise it
                    // returns the "none active" text.
                    Key = "enforcement.resetsuppressions",
                    Title = Properties.Resources.Settings_Enforcement_ResetSuppressions,
                    Description = Properties.Resources.Settings_Enforcement_ResetSuppressions_Hint,
                    ButtonText = Properties.Resources.Settings_Enforcement_ResetSuppressions_Button,
                    Invoke = ResetSuppressions,
                    EnabledWhen = () => ServiceAvailable() && HasSuppressedSettings(),
                    Explain = () => !ServiceAvailable() || HasSuppressedSettings()
                        ? null
                        : Properties.Resources.Settings_Enforcement_ResetSuppressions_NoneActive
                }
            ]);

            return page;
        }

        // ============================================================
        // Autostart
        // ============================================================

        /// <summary>
        /// "All users" can only be selected when this process is elevated. When it is already
        /// the active mode, a standard user cannot change the mode at all.
        /// </summary>
        private SettingsPage BuildAutostartPage()
        {
            // Read once at build time; Commit compares the user's selection against it.
            this._autostartOriginal = AutostartManager.GetCurrentAutostartMode();
            this._autostart = this._autostartOriginal;

            var page = new SettingsPage(PageAutostart, Properties.Resources.Settings_Tab_Autostart, Glyph(0xE7E8));
            page.AddParagraph(Properties.Resources.Settings_Tab_Autostart_Info);

            page.Add(new SettingsGroup(
            [
                new SettingsAction
                {
                    // One-action bar that offers to restart elevated; the group is hidden when the
                    // process already runs as administrator.
                    Key = "autostart.restartasadmin",
                    Glyph = Glyph(0xEA18),
                    IconKey = "Status.AdminRequired",
                    Description = Properties.Resources.Settings_AdminRightsRequired_Text,
                    ButtonText = Properties.Resources.MainWindow_RestartAsAdmin,
                    Invoke = RestartAsAdmin
                }
            ])
            {
                VisibleWhen = () => !SharedConfig.IsAdministrator
            });

            // The choice is disabled only for a non-administrator whose current mode is AllUsers.
            // A non-administrator starting from CurrentUser can still switch between Disabled and
            // CurrentUser, because the AllUsers option carries its own administrator check.
            var mode = new SettingsChoice
            {
                Key = "autostart.mode",
                Title = Properties.Resources.Settings_Tab_Autostart,
                FallbackValue = AutostartMode.Disabled,
                Getter = () => this._autostart,
                Setter = value =>
                {
                    // Values that are not AutostartMode are ignored, so the working mode stays
                    // unchanged.
                    if(value is AutostartMode selected)
                    {
                        this._autostart = selected;
                    }
                },
                Describe = () => this._autostart switch
                {
                    AutostartMode.CurrentUser => Properties.Resources.Settings_Autostart_CurrentUser_Hint,
                    AutostartMode.AllUsers => Properties.Resources.Settings_Autostart_AllUsers_Hint,
                    _ => Properties.Resources.Settings_Autostart_Disabled_Hint
                },
                EnabledWhen = () => SharedConfig.IsAdministrator || this._autostartOriginal != AutostartMode.AllUsers,
                ControlMinWidth = 280
            };
            mode.Add(AutostartMode.Disabled, Properties.Resources.Settings_Autostart_Disabled);
            mode.Add(AutostartMode.CurrentUser, Properties.Resources.Settings_Autostart_CurrentUser);
            // Added directly to Options, rather than through Add, so this single entry can carry
            // its own EnabledWhen.
            mode.Options.Add(new SettingsChoiceOption(AutostartMode.AllUsers, Properties.Resources.Settings_Autostart_AllUsers)
            {
                EnabledWhen = () => SharedConfig.IsAdministrator
            });

            page.AddGroup([mode]);

            return page;
        }

        /// <summary>
        /// Restart as administrator is an elevation gate, not an ordinary setting,
        /// so it sits above the mode choice as a one-line bar.
        /// </summary>
        private void RestartAsAdmin(MelsaRa.Shared.Lib.UI.Settings.ISettingsDialogHost host)
        {
            // Confirms before closing, since accepting ends the dialog.
            var result = MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(
                MelsaRa.Shared.Lib.UI.Properties.Resources.Msg_RestartAsAdmin,
                MelsaRa.Shared.Lib.UI.Properties.Resources.Msg_RestartAsAdmin_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if(result != MessageBoxResult.Yes)
            {
                return;
            }

            // The flag is set before the host closes, so it is already true when ShowDialog
            // returns to the caller.
            this.RestartAsAdminRequested = true;
            host.Close(true);
        }

        private void CommitAutostartSettings()
        {
            // An unchanged mode is not re-applied.
            if(this._autostart == this._autostartOriginal)
            {
                return;
            }

            // On failure the user is only warned; nothing is retried and the snapshot is not
            // changed.
            if(!AutostartManager.ApplyAutostartMode(this._autostart))
            {
                MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(
                    Properties.Resources.Settings_Autostart_ApplyFailed,
                    Properties.Resources.SettingsDialog_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        // ============================================================
        // Advanced
        // ============================================================
        private SettingsPage BuildAdvancedPage()
        {
            // Holds the single tray-minimize toggle, which edits _trayMinimize; Commit stores the
            // inverse of that field as CloseOnExit.
            var page = new SettingsPage(PageAdvanced, Properties.Resources.Settings_Advanced, Glyph(0xEC7A));
            page.AddParagraph(Properties.Resources.Settings_Advanced_Info);

            page.AddGroup(new SettingsToggle
            {
                Key = "advanced.trayminimize",
                Title = Properties.Resources.Settings_TrayMinimize,
                Description = Properties.Resources.Settings_TrayMinimizeHint,
                Getter = () => this._trayMinimize,
                Setter = v => this._trayMinimize = v
            });

            return page;
        }

        // ============================================================
        // Log adapter
        // ============================================================
        private sealed class LogAdapter : ILogSettings
        {
            /// <summary>
            /// The adapter stores no state of its own: it reads and writes the owner's _logEnabled
            /// directly.
            /// </summary>
            private readonly SettingsDialog _owner;

            public LogAdapter(SettingsDialog owner)
            {
                this._owner = owner;
            }

            public bool LogEnabled
            {
                get => this._owner._logEnabled;
                set => this._owner._logEnabled = value;
            }

            // There is no diagnostic log.
            public bool HasDiagnosticLog => false;
            /// <summary>
            /// Reads always return false, and the setter discards any value written to it.
            /// </summary>
            public bool DiagnosticLogEnabled { get => false; set { } }
            public string? DiagnosticLogLocation => null;
        }

        // ============================================================
        // General adapter
        // ============================================================
        private sealed class GeneralAdapter : IGeneralSettings
        {
            /// <summary>
            /// Edits made on the general page land in the owner's fields, but Commit copies them to
            /// user settings only when the page reports a change.
            /// </summary>
            private readonly SettingsDialog _owner;

            public GeneralAdapter(SettingsDialog owner)
            {
                this._owner = owner;
            }

            public string Language
            {
                get => this._owner._language;
                set => this._owner._language = value;
            }

            public SettingsBase.AppViewModeEnum AppViewMode
            {
                get => this._owner._appViewMode;
                set => this._owner._appViewMode = value;
            }
        }
    }
}
