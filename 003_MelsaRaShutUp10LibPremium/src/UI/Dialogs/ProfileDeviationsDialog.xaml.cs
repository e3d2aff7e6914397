using MelsaRa.License.SharedLib;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Logic;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs {
    public partial class ProfileDeviationsDialog : Window {
        private readonly CustomProfileManager _profileManager;
        private readonly SettingCollection _settingCollection;
        private List<DeviationRow> _rows = new List<DeviationRow>();

        public ProfileDeviationsDialog (CustomProfileManager profileManager, SettingCollection settingCollection) {
            _profileManager = profileManager ?? throw new ArgumentNullException(nameof(profileManager));
            _settingCollection = settingCollection ?? throw new ArgumentNullException(nameof(settingCollection));
            InitializeComponent();
            Reload();
        }

        private static ActiveProfileState ActiveProfile => PremiumGlobals.ActiveProfile;

        /// <summary>
        /// "Take into profile" writes the values into the currently active baseline profile — which must
        /// be a user-owned one the app may edit. Null when no such profile is active.
        /// </summary>
        private CustomProfile GetWritableBaselineProfile () {
            string baselineId = ActiveProfile?.BaselineProfileId;
            // Default profiles are rejected by id first, then by the loaded profile's IsDefault
            // flag. A null or empty id means no baseline is active.
            if (string.IsNullOrEmpty(baselineId) || DefaultProfileProvider.IsDefaultProfileId(baselineId)) return null;
            CustomProfile profile = _profileManager.GetProfile(baselineId);
            return (profile == null || profile.IsDefault) ? null : profile;
        }

        /// <summary>
        /// A separate active (temporary) profile the user selected on top of the baseline. The enforcement
        /// pipeline reads this one, so without taking it along the profile assignment would instantly re-apply
        /// the old values over what was just taken over. Null when there is no separate active profile.
        /// </summary>
        private CustomProfile GetSeparateActiveUserProfile (CustomProfile baseline) {
            string active = ActiveProfile?.ActiveProfileId;
            // Null is also returned when the active profile is the baseline itself, compared
            // case-insensitively, because that one is already written.
            if (string.IsNullOrEmpty(active)
                || string.Equals(active, baseline.Id, StringComparison.OrdinalIgnoreCase)
                || DefaultProfileProvider.IsDefaultProfileId(active)) return null;
            CustomProfile profile = _profileManager.GetProfile(active);
            // A temporary active profile is written too, as the summary describes.
            return (profile != null && !profile.IsDefault) ? profile : null;
        }

        private void Reload () {
            // With no premium manager, the list is empty and the empty-state text is shown instead
            // of the list.
            List<ProfileDeviation> deviations = PremiumGlobals.PremiumManager?.GetProfileDeviations() ?? new List<ProfileDeviation>();
            _rows = deviations
                .Select(d => new DeviationRow(d, _settingCollection.ResolveById(d.SettingId)))
                .OrderBy(r => r.SettingName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Only externally changed settings are pre-selected — deviations introduced by the Defender
            // consolidation are system-initiated, not a user decision the app should pre-select.
            foreach (DeviationRow row in _rows)
                row.IsSelected = row.Deviation.Origin != ProfileDeviationOrigin.Defender && row.IsChangeable;

            // The row list is replaced on every reload, so all selections are recomputed from the
            // origin rule below.
            DeviationListView.ItemsSource = _rows;
            EmptyStateText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DeviationListView.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            SelectAllCheckBox.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            string profileName = ActiveProfileDescriber.ResolveActiveProfileName(ActiveProfile, _profileManager, _settingCollection);
            ProfileNameText.Text = string.IsNullOrEmpty(profileName)
                ? Properties.Resources.ActiveProfile_None_Hint
                : string.Format(Properties.Resources.ExternalChanges_Dialog_Profile, profileName);

            UpdateButtons();
        }

        /// <summary>
        /// Disabled rows are excluded even if IsSelected is set on them. Every action works only on
        /// changeable rows.
        /// </summary>
        private List<DeviationRow> SelectedRows => _rows.Where(r => r.IsSelected && r.IsChangeable).ToList();

        private void UpdateButtons () {
            bool any = SelectedRows.Count > 0;
            CustomProfile writableProfile = GetWritableBaselineProfile();
            TakeIntoProfileButton.IsEnabled = any && writableProfile != null;
            // The tooltip explains why the button is disabled only when no writable profile
            // exists. When the button is disabled only because nothing is selected, no tooltip is
            // shown.
            TakeIntoProfileButton.ToolTip = writableProfile == null ? Properties.Resources.ExternalChanges_Dialog_TakeIntoProfile_NotEditable : null;
            SaveAsNewProfileButton.IsEnabled = any;
            RestoreProfileValueButton.IsEnabled = any;

            int changeableCount = _rows.Count(r => r.IsChangeable);
            int changeableSelected = _rows.Count(r => r.IsChangeable && r.IsSelected);
            // With no changeable rows, Select all stays unchecked, even if every row is selected.
            SelectAllCheckBox.IsChecked = changeableCount > 0 && changeableSelected == changeableCount;
        }

        #region Selection

        private void SelectAllCheckBox_Click (object sender, RoutedEventArgs e) {
            bool selected = SelectAllCheckBox.IsChecked == true;
            // Only changeable rows follow Select all. Locked rows keep their state, and their
            // checkbox is disabled anyway.
            foreach (DeviationRow row in _rows.Where(r => r.IsChangeable)) row.IsSelected = selected;
            UpdateButtons();
        }

        /// <summary>
        /// The TwoWay binding has already written IsSelected when Click fires, so the button state
        /// reads the new value.
        /// </summary>
        private void RowCheckBox_Click (object sender, RoutedEventArgs e) {
            UpdateButtons();
        }

        #endregion

        #region Handle changes

        /// <summary>
        /// Takes the detected values over into the active profile: the values become the expected ones.
        /// This is how "allowed" changes are accepted.
        /// </summary>
        private void TakeIntoProfileButton_Click (object sender, RoutedEventArgs e) {
            CustomProfile profile = GetWritableBaselineProfile();
            List<DeviationRow> selectedRows = SelectedRows;
            if (profile == null || selectedRows.Count == 0) return;

            // ToDictionary throws on duplicate setting ids, compared case-insensitively. The rule
            // here is one deviation per setting.
            Dictionary<string, bool> values = selectedRows.ToDictionary(
                r => r.Deviation.SettingId, r => r.Deviation.CurrentValue, StringComparer.OrdinalIgnoreCase);

            // The values are taken into the selected profile and a separate active (temporary) profile if there
            // is one — otherwise that separate profile would still apply its old values over these.
            bool success = WriteValuesIntoProfile(profile, values);
            CustomProfile separateProfile = GetSeparateActiveUserProfile(profile);
            if (success && separateProfile != null) success = WriteValuesIntoProfile(separateProfile, values);

            if (!success) {
                MessageBoxEx.Show(Properties.Resources.CustomProfile_Apply_Error.Replace("{0}", profile.Name), Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
                return;
            }

            // The service is told and the change list is forgotten only after every profile write
            // succeeded. On failure nothing is re-enforced, and the deviations stay listed.
            AdoptAsExpected(values);
            PremiumGlobals.ExternalChanges?.Forget(values.Keys);
            PremiumGlobals.PremiumManager?.RefreshPremiumOverviewTab();
            Reload();
        }

        /// <summary>
        /// Writes the given settings and values into the profile and saves it. Settings that are not yet part
        /// of the profile are added as explicit entries, so they count as expected from then on.
        /// </summary>
        private bool WriteValuesIntoProfile (CustomProfile profile, Dictionary<string, bool> values) {
            List<SettingCollection.SettingFileEntry> entries = CustomProfileManager.GetProfileEntries(profile);
            foreach (KeyValuePair<string, bool> value in values) {
                // This matches case-insensitively, like the dictionary keys. An existing entry is
                // updated in place rather than added a second time.
                SettingCollection.SettingFileEntry entry = entries.FirstOrDefault(e => string.Equals(e.ID, value.Key, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    entries.Add(new SettingCollection.SettingFileEntry { ID = value.Key, Enabled = value.Value });
                else
                    entry.Enabled = value.Value;
            }

            // The nulls leave the name, description and mode of the profile unchanged. Only the
            // entries are replaced.
            return _profileManager.UpdateProfile(profile.Id, null, null, entries, null);
        }

        /// <summary>
        /// Tells the service to re-enforce the given values as the new expected state — because that is what
        /// was just approved, or what was handed over to the profile's control. The change detection observes
        /// exactly this transition, so the values must change and be re-enforced in one step. A locally
        /// running instance is covered by the enforcement pipeline reading the updated profile anyway.
        /// </summary>
        private static void AdoptAsExpected (Dictionary<string, bool> values) {
            // With no service, or nothing to adopt, this does nothing. The local enforcement
            // pipeline still picks up the updated profile.
            if (values.Count == 0 || !GlobalServiceManager.IsServiceAvailable()) return;

            // Widened to bool? because the service call takes nullable values. Every value passed
            // here is non-null.
            Dictionary<string, bool?> enforced = values.ToDictionary(kvp => kvp.Key, kvp => (bool?)kvp.Value, StringComparer.OrdinalIgnoreCase);
            if (GlobalServiceManager.PersistEnforcedSettings(enforced) != true)
                Internals.Log?.Warning("Differences from profile: the service did not take over {0} new expected value(s).", enforced.Count);
        }

        /// <summary>
        /// Creates a new profile from the current values of the selected settings — the original expected
        /// state stays untouched in its own profile.
        /// </summary>
        private void SaveAsNewProfileButton_Click (object sender, RoutedEventArgs e) {
            NewProfilePanel.Visibility = Visibility.Visible;
            NewProfileNameTextBox.Focus();
        }

        private void NewProfileCancelButton_Click (object sender, RoutedEventArgs e) {
            NewProfileNameTextBox.Text = string.Empty;
            NewProfilePanel.Visibility = Visibility.Collapsed;
            SaveAsNewProfileButton.Focus();
        }

        private void NewProfileNameTextBox_TextChanged (object sender, System.Windows.Controls.TextChangedEventArgs e) {
            string name = NewProfileNameTextBox.Text?.Trim() ?? string.Empty;
            // The duplicate check uses the trimmed name, matching what is saved, so a name that
            // differs only by surrounding spaces counts as existing.
            bool nameExists = _profileManager.Profiles.NameExists(name, null);
            NewProfileSaveButton.IsEnabled = name.Length > 0 && !nameExists;
            NewProfileSaveButton.ToolTip = (name.Length > 0 && nameExists) ? Properties.Resources.CustomProfile_CreateProfile_NameDuplicate : null;
        }

        private void NewProfileNameTextBox_KeyDown (object sender, System.Windows.Input.KeyEventArgs e) {
            // Enter saves only under the same conditions as the enabled Save button, and is marked
            // handled so it does not reach other handlers.
            if (e.Key == Key.Enter && NewProfileSaveButton.IsEnabled) {
                NewProfileSaveButton_Click(sender, e);
                e.Handled = true;
            }
        }

        private void NewProfileSaveButton_Click (object sender, RoutedEventArgs e) {
            string name = NewProfileNameTextBox.Text?.Trim() ?? string.Empty;
            List<DeviationRow> selectedRows = SelectedRows;
            // This repeats the checks from the button state. The save also needs at least one
            // changeable row selected.
            if (name.Length == 0 || selectedRows.Count == 0) return;

            // The original baseline values.
            Dictionary<string, bool?> original = PremiumGlobals.PremiumManager?.GetProfileBaseline() ?? new Dictionary<string, bool?>();
            Dictionary<string, bool> newValues = selectedRows.ToDictionary(
                r => r.Deviation.SettingId, r => r.Deviation.CurrentValue, StringComparer.OrdinalIgnoreCase);

            // Every entry of the baseline is copied, and selected settings override the baseline
            // value with their current one. A baseline entry with a null value becomes false, via
            // default. A selected setting that has no baseline entry is never added. So baseline
            // {A: true, B: null}, with A selected at false, gives entries {A: false, B: false}.
            List<SettingCollection.SettingFileEntry> entries = original
                .Select(kvp => new SettingCollection.SettingFileEntry {
                    ID = kvp.Key,
                    Enabled = newValues.TryGetValue(kvp.Key, out bool enabled) ? enabled : kvp.Value ?? default
                })
                .ToList();

            // The new profile keeps the baseline's application mode when the baseline is writable.
            // Otherwise it falls back to ApplyFixedAndSubmenu.
            Engine.Config.Settings.ProfileApplicationMode mode = GetWritableBaselineProfile()?.ApplicationMode
                ?? Engine.Config.Settings.ProfileApplicationMode.ApplyFixedAndSubmenu;

            CustomProfile profile = _profileManager.CreateProfile(name, string.Empty, entries, mode);
            // A null result from CreateProfile means the profile was not created. The panel stays
            // open with the name, so the user can retry.
            if (profile == null) {
                MessageBoxEx.Show(Properties.Resources.CustomProfile_Apply_Error.Replace("{0}", name), Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
                return;
            }

            // The baseline stays external — the new profile becomes the active one on top.
            ActiveProfile?.SetAppliedProfile(profile.Id, Engine.Config.Settings.ActiveProfileOrigin.UserSelected);
            // The new profile adopts the detected values as its expected values — re-enforce them right away.
            AdoptAsExpected(newValues);
            PremiumGlobals.ExternalChanges?.Forget(newValues.Keys);
            NewProfileNameTextBox.Text = string.Empty;
            NewProfilePanel.Visibility = Visibility.Collapsed;
            PremiumGlobals.PremiumManager?.RefreshPremiumOverviewTab();
            Reload();
        }

        /// <summary>
        /// Sets the settings back to the values of the active profile. Like applying a profile, this counts
        /// as a user decision and asks for a restore point first.
        /// </summary>
        private void RestoreProfileValueButton_Click (object sender, RoutedEventArgs e) {
            List<DeviationRow> selectedRows = SelectedRows;
            if (selectedRows.Count == 0) return;

            // Only an explicit false from the prompt cancels. A null manager, or a true answer,
            // continues with the restore.
            if (PremiumGlobals.PremiumManager?.AskUserToCreateSystemRestorePoint() == false) return;

            Dictionary<string, bool?> profileValues = selectedRows.ToDictionary(
                r => r.Deviation.SettingId, r => (bool?)r.Deviation.ProfileValue, StringComparer.OrdinalIgnoreCase);

            int result;
            // The wait cursor is restored by Dispose, even if FixDriftedSettings throws.
            using (new WaitCursorScope())
                result = _settingCollection.FixDriftedSettings(profileValues);

            // The settings now carry the profile values — they count as expected again.
            PremiumGlobals.ExternalChanges?.Forget(profileValues.Keys);
            PremiumGlobals.PremiumManager?.RefreshPremiumOverviewTab();
            Reload();

            if (result < 0)
                MessageBoxEx.Show(Properties.Resources.Application_Msg_ApplySettings_Error, Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
        }

        #endregion

        private void CloseButton_Click (object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// Shows the wait cursor while profile values are enforced. Restores the previous cursor on dispose.
        /// </summary>
        private sealed class WaitCursorScope : IDisposable {
            private readonly Cursor _previous;

            public WaitCursorScope () {
                // The previous override is saved so that nested scopes restore the outer cursor
                // rather than clearing it.
                _previous = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
            }

            public void Dispose () {
                Mouse.OverrideCursor = _previous;
            }
        }

        #region Rows

        public sealed class DeviationRow : INotifyPropertyChanged {
            private bool _isSelected;

            public DeviationRow (ProfileDeviation deviation, SettingSet setting) {
                Deviation = deviation;
                SettingName = SettingDisplayName.GetNameWithCode(deviation.SettingId);
                // A setting that is not active in the current settings collection cannot be changed here.
                IsChangeable = setting?.IsSettingActive == true;
            }

            public ProfileDeviation Deviation { get; }
            public string SettingName { get; }

            /// <summary>
            /// False for a setting that is not active — it is shown informationally,
            /// but cannot be taken over or reset here.
            /// </summary>
            public bool IsChangeable { get; }

            public bool IsSelected {
                get => _isSelected;
                set {
                    // Setting an unchanged value raises no event, so bulk selection only notifies
                    // the rows that actually change.
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            public string ProfileValueText => OnOff(Deviation.ProfileValue);
            public string CurrentValueText => OnOff(Deviation.CurrentValue);

            public string OriginText {
                get {
                    // For a locked row, the Locked text takes precedence over the detected origin.
                    if (!IsChangeable) return Properties.Resources.ExternalChanges_Origin_Locked;
                    switch (Deviation.Origin) {
                        case ProfileDeviationOrigin.Defender:
                            return Properties.Resources.ExternalChanges_Origin_Defender;
                        case ProfileDeviationOrigin.Outside:
                            // The detection time is stored in UTC and shown in local time, in the
                            // current culture's short "g" pattern.
                            return Deviation.DetectedUtc.HasValue
                                ? string.Format(Properties.Resources.ExternalChanges_Origin_OutsideSince, Deviation.DetectedUtc.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
                                : Properties.Resources.ExternalChanges_Origin_Outside;
                        default:
                            return Properties.Resources.ExternalChanges_Origin_Unknown;
                    }
                }
            }

            public string AccessibleText => string.Format(
                Properties.Resources.ExternalChanges_Dialog_RowAccessible,
                SettingName, ProfileValueText, CurrentValueText, OriginText);

            private static string OnOff (bool value) => value ? MelsaRa.Shared.Lib.UI.Properties.Resources.Settings_On : MelsaRa.Shared.Lib.UI.Properties.Resources.Settings_Off;

            public event PropertyChangedEventHandler PropertyChanged;
        }
        #endregion
    }
}
