namespace MelsaRa.ShutUp10.Lib.Premium.UI.Main;

using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.Properties;
using MelsaRa.ShutUp10.Lib.Premium.UI.Main;
using MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Controls;
using MelsaRa.ShutUp10.Service.Lib;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Resources;
using MessageBox = MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx;

using System.Collections.Generic;

/// <summary>
/// The overview tab
/// </summary>
public partial class PremiumOverviewTab : UserControl
{
    /// <summary>
    /// These are the IDs that the default-baseline migration may add to the enforcement snapshot.
    /// Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> AutomaticProtectionDefaultBaselineMigrationSettingIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "C208", "C209", "C210",
        "P082", "P083", "P084", "P085",
        "U008",
        "L008",
        "M029", "M030", "M031", "M032", "M033", "M034",
    };

    /// <summary>
    /// These codes appear both in the log and in the message shown to the user, so a dialog can be
    /// traced to its log entry.
    /// </summary>
    private const string EnforcementCodeServiceRejected = "AP-01";
    private const string EnforcementCodeNoResponse = "AP-02";
    private const string EnforcementCodeException = "AP-03";
    private const string EnforcementCodeUnknown = "AP-04";
    private const string EnforcementCodeServiceUnavailable = "AP-05";

    /// <summary>
    /// Maps the numeric profile constant to the internal enum (1-based).
    /// </summary>
    private ProfileType?      _currentAppliedProfile => _activeProfile?.EffectiveBaselineDefaultType is int n and > 0 ? (ProfileType)(n - 1) : null;

    /// <summary>
    /// The current baseline profile as a custom profile ID; null when a default profile or no profile is active.
    /// </summary>
    private string?           _currentAppliedCustomProfileId => _activeProfile?.BaselineProfileId;

    private bool _recallStatusRefreshPendingWhileHidden;

    /// <summary>
    /// Profile types for the default profiles.
    /// </summary>
    public enum ProfileType
    {
        RecommendedOnly,       // Recommended
        RecommendedAndLimited, // Recommended + Limited
        AllSettings            // Recommended + Limited + Default
    }

    /// <summary>
    /// The custom profile management
    /// </summary>
    private CustomProfileManager? _profileManager => PremiumGlobals.CustomProfileManager;

    /// <summary>
    /// The active profile state (applied profile and baseline profile).
    /// </summary>
    private ActiveProfileState? _activeProfile => PremiumGlobals.ActiveProfile;

    private NativeNotifyIcon? _taskbarIcon;
    private Window? _mainWindow;
    private Action? _openAboutDialog;
    private Action? _openOnlineHelp;

    private bool _isInitializing = false;

    private DateTime _lastGlobalSettingsModTime = DateTime.MinValue;

    /// <summary>
    /// Global "persist accepted external changes" state.
    /// </summary>
    private static bool AcceptExternalChanges => Globals.GlobalSettingsManager?.GlobalSettings?.AcceptExternalChanges ?? false;

    private bool _syncingAcceptExternalChanges;
    private bool _acceptExternalChangesBusy;

    private bool _hasLoadedOnce = false;

    private bool _minimizedToTrayFromCloseHintShown = false;

    public PremiumOverviewTab()
    {
        InitializeComponent();
        this.Loaded += PremiumOverviewTab_Loaded;
        this.IsVisibleChanged += PremiumOverviewTab_IsVisibleChanged;
    }

    /// <summary>
    /// Refreshes all UI elements of the OverviewTab to reflect current state.
    /// Called when the tab is navigated to via Jump Lists or other navigation.
    /// </summary>
    public void RefreshTab()
    {
        UpdateEnforcementControlsEnabledState();

        RefreshEnforcementState();

        MigrateAutomaticProtectionDefaultBaseline();

        // Update the status visualization (includes ComplianceDoughnut)
        UpdateStatusVisualization();

        // Update fix button state
        UpdateFixButtonState();

        // Update log preview
        UpdateLogPreview();

        // Update statistics
        UpdateStatistics();

        // Update the information panel
        UpdateInformationPanel();

        UpdateWindowsInsiderNotice();

        // Update RecallTerminator status
        UpdateRecallTerminatorStatus();
    }

    private void PremiumOverviewTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The refresh runs only when the tab becomes visible and a refresh is pending.
        if (!IsVisible || !_recallStatusRefreshPendingWhileHidden)
        {
            return;
        }

        // Before the first Loaded event the status is refreshed as part of loading, so a pending
        // flag is ignored here.
        if (!_hasLoadedOnce)
        {
            return;
        }

        UpdateRecallTerminatorStatus();
    }

    /// <summary>
    /// Handles the Loaded event of the PremiumOverviewTab.
    /// </summary>
    private void PremiumOverviewTab_Loaded(object sender, RoutedEventArgs e)
    {
        // Only perform startup sync check on first load
        if (_hasLoadedOnce)
        {
            // On later loads everything is refreshed, including a settings file that may have
            // changed while the tab was not shown.
            RefreshTab();

            // Ensure enforcement state is applied to settings
            ApplyEnforcementToSettings(EnforcementCheckBox?.IsChecked == true);
        }
        else
        {
            // Stays set until the initial checkbox value is assigned, so setting it does not call
            // the service.
            _isInitializing = true;
            PerformStartupSyncCheck();
            UpdateStatusVisualization();

            // Initialize log filter ComboBox with category options
            InitializeLogFilterComboBox();

            // Load Automatic Protection state
            if (Globals.GlobalSettingsManager != null)
            {
                var loadResult = Globals.GlobalSettingsManager.Load();

                string settingsPath = GlobalSettingsManager.GlobalSettingsFilePath;
                if (File.Exists(settingsPath))
                    _lastGlobalSettingsModTime = File.GetLastWriteTimeUtc(settingsPath);

                // The checkbox is taken from the file only when the load succeeds; otherwise it
                // keeps its default state.
                if (loadResult == GlobalSettingsManager.LoadResult.Success)
                {
                    bool enforcementEnabled = Globals.GlobalSettingsManager.GlobalSettings.ProfileEnforcementEnabled;

                    // Set without triggering the event handler
                    EnforcementCheckBox.IsChecked = enforcementEnabled;
                }

                UpdateEnforcementControlsEnabledState();
            }

            // Update fix button state based on current baseline
            UpdateFixButtonState();

            // Update log preview with last entries
            UpdateLogPreview();

            // Update statistics (Recommended and Limited settings count)
            UpdateStatistics();

            // Update the information panel
            UpdateInformationPanel();

            UpdateWindowsInsiderNotice();

            UpdateEnforcementStatusText();

            _isInitializing = false;

            _hasLoadedOnce = true;

            // Ensure enforcement state is applied to settings
            ApplyEnforcementToSettings(EnforcementCheckBox?.IsChecked == true);

            // The migration runs after _isInitializing is cleared and the checkbox is set, because
            // it needs the loaded enforcement state. A migration that succeeds changes the
            // baseline, so the views are refreshed again.
            if (MigrateAutomaticProtectionDefaultBaseline())
            {
                UpdateStatusVisualization();
                UpdateFixButtonState();
                UpdateStatistics();
            }
        }
    }

    private void InitializeLogFilterComboBox()
    {
    }

    /// <summary>
    /// Maps a numeric profile constant to the internal RecommendationType filter.
    /// </summary>
    private RecommendationType GetRecommendationTypesForProfile(ProfileType profile)
    {
        return profile switch
        {
            ProfileType.RecommendedOnly       => RecommendationType.Recommended,
            ProfileType.RecommendedAndLimited => RecommendationType.Recommended | RecommendationType.Limited,
            ProfileType.AllSettings           => RecommendationType.Recommended | RecommendationType.Limited | RecommendationType.Default,
            _                                 => RecommendationType.Recommended,
        };
    }

    /// <summary>
    /// Updates the status visualization (icon and bottom label) based on current baseline and compliance.
    /// Also refreshes the ComplianceDoughnut.
    /// </summary>
    public void UpdateStatusVisualization()
    {
        if (Globals.SettingCollection == null)
            return;

        // Check if we have any baseline applied (profile or custom)
        bool hasBaseline = _currentAppliedProfile.HasValue ||
                           !string.IsNullOrEmpty(_currentAppliedCustomProfileId);

        // Calculate drift compliance
        double compliance = hasBaseline ? CalculateCompliancePercentage() : 0;

        // Keep the "green / all applied" status whenever Automatic Protection will put fixed settings back.
        bool enforce        = EnforcementCheckBox?.IsChecked == true;
        // With Automatic Protection on and outside changes not accepted, drifted settings are put
        // back, so the card shows 100 even when the measured compliance is lower.
        bool allApplied     = enforce && hasBaseline && !AcceptExternalChanges;

        // Only the displayed value is forced to 100. The icon, the status text, the card and the
        // buttons all get this value, while the fix panel and the tray icon compute compliance
        // again on their own.
        double displayCompliance = allApplied ? 100 : compliance;

        // Update doughnut chart
        if (ComplianceDoughnut != null)
        {
            ComplianceDoughnut.IsDisabled = !hasBaseline;
            ComplianceDoughnut.Percentage = displayCompliance;
        }

        // Update the Privacy Status Card
        UpdateStatusIcon(hasBaseline, displayCompliance);
        UpdateBaselineStatusText(hasBaseline, displayCompliance);
        UpdateActiveProfileText();
        UpdatePrivacyStatusCard(displayCompliance);
        UpdateEnforcementStatusText();
        UpdateTrayIconStatus();

        MarkDriftedSettingsInDataGrid();
        // Recorded outside changes are pruned against the same effective baseline that drift is
        // measured against, so entries that no longer deviate are dropped.
        PremiumGlobals.ExternalChanges?.Prune(BuildEffectiveBaseline(), Globals.SettingCollection);
        PremiumGlobals.PremiumManager?.RefreshProfileDeviationBanner();
    }

    /// <summary>
    /// Updates the Privacy Status card with current compliance info.
    /// </summary>
    private void UpdatePrivacyStatusCard(double compliance)
    {
        if (AppConfig.UserSettingsManager.UserSettings.HasCompletedInitialSetup == false)
            return;

        // The value is rounded to a whole percent for display. Because
        // CalculateCompliancePercentage caps any drift at 99, a drifted state never shows 100
        // here.
        int compliancePercent = (int)Math.Round(compliance);

        // Update the large percentage text
        if (PrivacyPercentageText != null)
        {
            PrivacyPercentageText.Text = $"{compliancePercent}%";
        }

        bool allApplied = compliance >= 100;

        // Update the title
        if (PrivacyLevelText != null)
        {
            if (allApplied)
            {
                PrivacyLevelText.Text = Properties.Resources.PrivacyStatus_AllSettingsApplied;
                PrivacyLevelText.Foreground = TryFindResource("IconAccentBlueBrush") as System.Windows.Media.Brush
                    ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 122, 186));
            }
            else
            {
                // The drift count is taken from the effective baseline, so a drift can still exist
                // when compliance looks high. If nothing drifted, the label falls back to a band
                // from GetComplianceStatusLabel.
                int driftedByBaseline = CalculateDriftedSettingsCount();
                PrivacyLevelText.Text = driftedByBaseline > 0
                    ? string.Format(Properties.Resources.PrivacyStatus_NSettingsNeedAttention, driftedByBaseline)
                    : GetComplianceStatusLabel(compliance);
                // Ensure the warning color is applied for needing attention
                PrivacyLevelText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(237, 108, 2)); // Warning orange
            }
        }

        // Update description
        if (PrivacyDescriptionText != null)
        {
            if (allApplied)
            {
                PrivacyDescriptionText.Text = (Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled ?? false)
                    ? Properties.Resources.PrivacyStatus_Description_AllAppliedAutoProtected
                    : Properties.Resources.PrivacyStatus_Description_AllApplied;
            }
            else
            {
                PrivacyDescriptionText.Text = Properties.Resources.PrivacyStatus_Description_NeedAttention;
            }
        }

        // Pre-compute the reduced-level block once per refresh so the summary line and the review link above
        // the level line are consistent within the same snapshot of the profile state.
        UpdatePrivacyLevelBlock();

        // Hide the info banner that used to sit between the header and the status card
        UpdateSystemImpactBanner();

        // Hide the "Apply recommended profile" button while Auto Protect is enabled; the
        // primary "Fix drifted settings" button already reverts every drifted setting
        UpdateApplyRecommendedButtonState(compliance);
    }

    /// <summary>
    /// The info banner about settings that need a system change is no longer shown on the Overview tab.
    /// </summary>
    private void UpdateSystemImpactBanner()
    {
    }

    /// <summary>
    /// Hides the "Apply recommended profile" button while Auto Protect is enabled, while all settings are applied
    /// or while settings have drifted (the fix panel offers the action then).
    /// </summary>
    private void UpdateApplyRecommendedButtonState(double compliance)
    {
        if (ApplyRecommendedButton == null)
            return;

        bool enforce = EnforcementCheckBox?.IsChecked == true;

        bool hasBaseline = _currentAppliedProfile.HasValue ||
                           !string.IsNullOrEmpty(_currentAppliedCustomProfileId);
        bool isDrifted    = hasBaseline && compliance < 100;
        bool isFullApplied = hasBaseline && compliance >= 100;

        // While enforcement is on, the action buttons would compete with what Automatic Protection already does
        bool hideActions = enforce || isFullApplied;
        if (hideActions)
        {
            ApplyRecommendedButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            bool hideForDrift = isDrifted && !enforce;
            ApplyRecommendedButton.Visibility = hideForDrift ? Visibility.Collapsed : Visibility.Visible;
            ApplyRecommendedButton.IsEnabled = !isFullApplied;
            ApplyRecommendedButton.ToolTip = isFullApplied ? Properties.Resources.PrivacyStatus_ApplyRecommended_AllApplied : null;
        }
    }

    private static string GetComplianceStatusLabel(double compliance)
    {
        // The bands are 90 and above, 60 to 89, 30 to 59, and below 30. Each check tests only the
        // lower bound because the checks run from the highest band down.
        if (compliance >= 90) return Properties.Resources.PrivacyStatus_Level_Excellent;
        if (compliance >= 60) return Properties.Resources.PrivacyStatus_Level_Good;
        if (compliance >= 30) return Properties.Resources.PrivacyStatus_Level_Medium;
        return Properties.Resources.PrivacyStatus_Level_Basic;
    }

    /// <summary>
    /// Updates the status icon in the Privacy Status card.
    /// </summary>
    private void UpdateStatusIcon(bool hasBaseline, double compliance)
    {
        if (StatusIconUndefined == null || StatusIconAllApplied == null || StatusIconNeedAttention == null)
            return;

        // The three icons are mutually exclusive: exactly one of them is visible for any
        // combination of baseline and compliance.
        bool allApplied = hasBaseline && compliance >= 100;

        StatusIconUndefined.Visibility = hasBaseline ? Visibility.Collapsed : Visibility.Visible;
        StatusIconAllApplied.Visibility = allApplied ? Visibility.Visible : Visibility.Collapsed;
        StatusIconNeedAttention.Visibility = hasBaseline && !allApplied ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Counts how many setting toggles currently differ from the resolved profile expectation.
    /// </summary>
    private int CalculateDriftedSettingsCount()
    {
        if (Globals.SettingCollection == null)
            return 0;

        var effectiveBaseline = BuildEffectiveBaseline();
        if (effectiveBaseline == null)
            return 0;

        int count = 0;
        foreach (var s in Globals.SettingCollection.Where(s => s.ShowSetting))
        {
            if (!effectiveBaseline.TryGetValue(s.ID, out var expected))
                continue;

            // A setting with an unknown state (Enabled is null) never counts as drifted.
            if (s.Enabled.HasValue && s.Enabled != expected)
                count++;
        }

        return count;
    }

    /// <summary>
    /// Collects the ids of settings that differ from the recommendation in the applied baseline.
    /// </summary>
    private List<string> CollectDeviatingSettingIds()
    {
        var result = new List<string>();

        var baseline = BuildBaselineDictionary();
        if (baseline == null || Globals.SettingCollection == null)
            return result;

        foreach (var s in Globals.SettingCollection.Where(s => s.ShowSetting))
        {
            if (!baseline.TryGetValue(s.ID, out var expected))
                continue;

            // A deviation here is measured against the recommendation, not against the system
            // state. A Recommended setting counts when the baseline does not enable it; a Limited
            // or Default setting counts when the baseline enables it.
            if (s.Recommendation == RecommendationType.Recommended && expected != true)
                result.Add(s.ID);
            else if (s.Recommendation == RecommendationType.Limited && expected == true)
                result.Add(s.ID);
            else if (s.Recommendation == RecommendationType.Default && expected == true)
                result.Add(s.ID);
        }

        return result;
    }

    /// <summary>
    /// Opens the Settings tab with the deviating settings selected and marked, so the user can see which settings differ from the recommendation.
    /// </summary>
    private void ReviewDifferencesLink_Click(object sender, RoutedEventArgs e)
    {
        var ids = CollectDeviatingSettingIds();
        if (ids.Count == 0)
            return;

        PremiumGlobals.PremiumManager?.NavigateToSettingsDifferences(ids);
    }

    /// <summary>
    /// Updates the privacy level block with current privacy level text, deviation summary and review link based on the
    /// settings that deviate from the recommendation in the applied baseline.
    /// </summary>
    private void UpdatePrivacyLevelBlock()
    {
        if (PrivacyLevelBlock == null)
            return;

        try
        {
            var baseline = BuildBaselineDictionary();
            if (baseline == null || Globals.SettingCollection == null)
            {
                PrivacyLevelBlock.Visibility = Visibility.Collapsed;
                return;
            }

            int totalRecommended = 0;
            int enabledRecommended = 0;
            int enabledLimited = 0;
            int enabledCritical = 0;

            foreach (var s in Globals.SettingCollection.Where(s => s.ShowSetting))
            {
                if (!baseline.TryGetValue(s.ID, out var expected))
                    continue;

                if (s.Recommendation == RecommendationType.Recommended)
                {
                    totalRecommended++;
                    // Recommended settings are counted whether or not the baseline enables them,
                    // because the total is the denominator for the privacy level.
                    if (expected == true) enabledRecommended++;
                }
                else if (s.Recommendation == RecommendationType.Limited && expected == true)
                {
                    enabledLimited++;
                }
                else if (s.Recommendation == RecommendationType.Default && expected == true)
                {
                    enabledCritical++;
                }
            }

            int deviatingRecommended = totalRecommended - enabledRecommended;
            string privacyLevel = GetPrivacyLevelFromBaseline(totalRecommended, enabledRecommended, enabledCritical);

            if (PrivacyLevelTitleText != null)
                PrivacyLevelTitleText.Text = $"{Properties.Resources.PrivacyStatus_PrivacyLevel_Title}:";
            if (PrivacyLevelValueText != null)
                PrivacyLevelValueText.Text = privacyLevel;

            // A single deviation uses its own resource string, so singular and plural wording stay
            // separate.
            int totalDeviations = deviatingRecommended + enabledLimited + enabledCritical;
            if (PrivacyLevelSummaryText != null)
            {
                if (totalDeviations == 1)
                {
                    PrivacyLevelSummaryText.Text = Properties.Resources.PrivacyStatus_PrivacyLevel_Summary_1;
                    PrivacyLevelSummaryText.Visibility = Visibility.Visible;
                }
                else if (totalDeviations > 1)
                {
                    PrivacyLevelSummaryText.Text = string.Format(Properties.Resources.PrivacyStatus_PrivacyLevel_Summary_n, totalDeviations);
                    PrivacyLevelSummaryText.Visibility = Visibility.Visible;
                }
                else
                {
                    PrivacyLevelSummaryText.Text = string.Empty;
                    PrivacyLevelSummaryText.Visibility = Visibility.Collapsed;
                }
            }

            // The review link appears together with the deviation facts.
            if (ReviewDifferencesLinkBlock != null)
                ReviewDifferencesLinkBlock.Visibility = totalDeviations > 0 ? Visibility.Visible : Visibility.Collapsed;

            PrivacyLevelBlock.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error updating privacy level block: {ex.Message}");
            PrivacyLevelBlock.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Gets privacy level from the pre-computed baseline counts.
    /// </summary>
    private static string GetPrivacyLevelFromBaseline(int totalRecommended, int enabledRecommended, int enabledCritical)
    {
        // With no Recommended settings in the baseline there is nothing to measure against, so the
        // level is reported as Reduced.
        if (totalRecommended == 0)
            return Properties.Resources.PrivacyStatus_PrivacyLevel_Reduced;

        double recommendedPercentage = (double)enabledRecommended / totalRecommended;
        // High needs at least 90 percent of the Recommended settings enabled and no Default
        // setting enabled. Example: 18 of 20 is 0.90, which is High only while the critical count
        // is 0; otherwise it falls to Medium.
        if (recommendedPercentage >= 0.90 && enabledCritical == 0)
            return Properties.Resources.PrivacyStatus_PrivacyLevel_High;
        if (recommendedPercentage >= 0.50)
            return Properties.Resources.PrivacyStatus_PrivacyLevel_Medium;
        return Properties.Resources.PrivacyStatus_PrivacyLevel_Reduced;
    }

    /// <summary>
    /// Updates the enforcement status text and icon based on the current enforcement state.
    /// </summary>
    private void UpdateEnforcementStatusText()
    {
        // Automatic Protection status is shown in the right status panel (RecallTerminatorStatusDisplay)
    }

    /// <summary>
    /// Applies the recommended default profile as baseline.
    /// </summary>
    private void ApplyRecommendedButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyDefaultProfileAsBaseline(ProfileType.RecommendedOnly);
    }

    /// <summary>
    /// Marks drifted settings in the SettingCollection by comparing each setting against the applied baseline
    /// profile. Settings that have drifted are highlighted in the SettingsTab DataGrid.
    /// </summary>
    private void MarkDriftedSettingsInDataGrid()
    {
        if (Globals.SettingCollection == null)
            return;

        var baseline = BuildBaselineDictionary();
        if (baseline == null)
        {
            Globals.SettingCollection.ResetChangedComparedToLastStart();
        }
        else
        {
            Globals.SettingCollection.MarkDriftedFromBaseline(baseline);
        }

        PremiumGlobals.PremiumManager?.RefreshSettingsDataGrid();
    }

    /// <summary>
    /// Builds the baseline dictionary from the currently applied profile (custom or default).
    /// Custom profiles return full per-setting enabled/disabled values; default profiles return true
    /// for every setting in the profile's categories.
    /// </summary>
    /// <returns>Dictionary mapping setting ID to expected Enabled state, or null if no baseline is applied.</returns>
    private Dictionary<string, bool?>? BuildBaselineDictionary()
    {
        if (!string.IsNullOrEmpty(_currentAppliedCustomProfileId) && _profileManager != null)
        {
            var profile = _profileManager.GetProfileIncludingDefaults(_currentAppliedCustomProfileId, Globals.SettingCollection!);
            if (profile == null) return null;

            // A setting inactive for the whole baseline shows no toggle, so the user cannot change it.
            // Keeping the profile's recorded value for it would make every later check flag it as drift
            // that the user has no control over - so it is left out of the baseline.
            var inactiveIds = new HashSet<string>(
                Globals.SettingCollection!.Where(s => s.IsSettingActive == false && s.EnforceSetting == null).Select(s => s.ID));
            return ProfileExpectations.Build(profile, Globals.SettingCollection!)
                .Where(kvp => !inactiveIds.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
        }

        if (_currentAppliedProfile.HasValue)
        {
            var profileTypes = GetRecommendationTypesForProfile(_currentAppliedProfile.Value);
            // A default profile expects every visible setting of its categories to be on. Inactive
            // settings are kept only when they carry an enforced value.
            return Globals.SettingCollection!
                .Where(s => s.ShowSetting && (profileTypes & s.Recommendation) != 0 && (s.IsSettingActive || s.EnforceSetting.HasValue))
                .ToDictionary(s => s.ID, _ => (bool?)true);
        }

        return null;
    }

    /// <summary>
    /// Merges the persisted enforcement snapshot and not-yet-applied pending changes over the profile baseline so all
    /// settings that count toward Automatic Protection (absolute enforcement) are included.
    /// </summary>
    private static void MergeEnforcementSnapshotIntoBaseline(Dictionary<string, bool?> baseline)
    {
        // Snapshot values only overwrite IDs that are already in the baseline, so the snapshot
        // never adds new settings.
        var enforced = Globals.GlobalSettingsManager?.GlobalSettings?.EnforcedSettings;
        if (enforced != null)
        {
            foreach (var entry in enforced)
            {
                if (baseline.ContainsKey(entry.ID))
                    baseline[entry.ID] = entry.Value;
            }
        }

        // Pending changes are applied after the snapshot, so a pending value wins over the
        // persisted one for the same ID. Pending changes without a value are skipped.
        foreach (var change in PendingEnforcementJournal.ReadPendingChanges())
        {
            if (change.Value.HasValue && baseline.ContainsKey(change.Key))
                baseline[change.Key] = change.Value.Value;
        }
    }

    /// <summary>
    /// Keeps only settings that belong to the active enforcement mode in the drift baseline. Without full enforcement
    /// only settings expected to be on are kept; with enforcement off nothing is kept.
    /// </summary>
    private static void FilterBaselineByEnforcementMode(Dictionary<string, bool?> baseline)
    {
        // When the settings are missing, the mode is treated as ManualOnly, which keeps only the
        // settings expected to be on.
        var mode = Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementMode ?? EnforcementMode.ManualOnly;
        if (mode == EnforcementMode.Full)
            return;

        if (mode == EnforcementMode.Off)
        {
            baseline.Clear();
            return;
        }

        // The keys are copied into a list first because a dictionary cannot be changed while it is
        // being enumerated.
        foreach (var id in baseline.Where(kvp => kvp.Value != true).Select(kvp => kvp.Key).ToList())
            baseline.Remove(id);
    }

    /// <summary>
    /// Repairs snapshots missing the shipped default baseline settings, even when they were saved by an older build
    /// without those defaults.
    /// </summary>
    private bool MigrateAutomaticProtectionDefaultBaseline()
    {
        try
        {
            if (Globals.SettingCollection == null)
                return false;

            if (Globals.GlobalSettingsManager?.GlobalSettings == null || !Globals.GlobalSettingsManager.GlobalSettings.ProfileEnforcementEnabled)
                return false;

            // The migration applies only to a default profile while the service is reachable; a
            // custom profile as baseline skips it.
            if (!_currentAppliedProfile.HasValue || !string.IsNullOrEmpty(_currentAppliedCustomProfileId) || !GlobalServiceManager.IsServiceAvailable())
                return false;

            var baseline = BuildBaselineDictionary();
            if (baseline == null || baseline.Count == 0)
                return false;

            FilterBaselineByEnforcementMode(baseline);
            if (baseline.Count == 0)
                return false;

            var snapshotIds = new HashSet<string>(
                Globals.GlobalSettingsManager.GlobalSettings.EnforcedSettings.Select(e => e.ID),
                StringComparer.OrdinalIgnoreCase);

            // Only IDs from the fixed migration set that are expected on and missing from the
            // persisted snapshot are added. IDs already in the snapshot keep their stored value.
            var missingDefaults = baseline
                .Where(kvp => kvp.Value == true
                              && AutomaticProtectionDefaultBaselineMigrationSettingIds.Contains(kvp.Key)
                              && !snapshotIds.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);

            if (missingDefaults.Count == 0)
                return false;

            // The registry is written before the service persists the snapshot. If persisting
            // fails, the values are already applied but the method still returns false.
            Globals.SettingCollection.SetRegSettings(missingDefaults);

            if (!GlobalServiceManager.PersistEnforcedSettings(missingDefaults).GetValueOrDefault())
                return false;

            // Reload so the merged snapshot (including not-yet-applied pending changes) is used for drift display
            Globals.GlobalSettingsManager.Load();
            // Each setting reloads its registry state so the drift display reflects the values
            // that were just written.
            foreach (var setting in Globals.SettingCollection)
            {
                setting.LoadRegistryState();
            }

            Internals.Log?.Debug($"Migrated Automatic Protection default baseline with {missingDefaults.Count} setting(s): {string.Join(", ", missingDefaults.Keys)}");

            return true;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug(ex, "Failed to migrate Automatic Protection default baseline");
            return false;
        }
    }

    /// <summary>
    /// Calculates the current compliance percentage of the system with the applied baseline profile using a
    /// strict match (registry value equals expected).
    /// </summary>
    /// <returns>Compliance percentage (0-100), or 0 if no baseline is applied</returns>
    private double CalculateCompliancePercentage()
    {
        if (Globals.SettingCollection == null)
            return 0;

        var baseline = BuildEffectiveBaseline();
        if (baseline == null)
            return 0;

        int totalSettings = 0;
        // Only settings with a known state are counted; a setting whose Enabled is null counts
        // neither as a match nor as a drift.
        int matchingSettings = 0;

        foreach (var s in Globals.SettingCollection.Where(s => s.ShowSetting))
        {
            if (!baseline.TryGetValue(s.ID, out var expected)) continue;
            if (s.Enabled == null) continue;

            totalSettings++;

            if (s.Enabled == expected) matchingSettings++;
        }

        if (totalSettings == 0) return 0;

        double percentage = (double)matchingSettings / totalSettings * 100;

        // Cap at 99% if there's any deviation from the baseline
        // Only show 100% when ALL settings perfectly match
        return matchingSettings == totalSettings ? 100 : Math.Min(percentage, 99);
    }

    /// <summary>
    /// Updates the text block showing the currently active profile name and a compact "for X: n settings applied"
    /// status summary.
    /// </summary>
    private void UpdateActiveProfileText()
    {
        if (ActiveProfileText == null) return;

        string profileName = ActiveProfileDescriber.ResolveActiveProfileName(_activeProfile, _profileManager, Globals.SettingCollection);
        var profile = ActiveProfileDescriber.ResolveActiveProfile(_activeProfile, _profileManager, Globals.SettingCollection);
        var (applied, total) = ActiveProfileDescriber.CountAppliedSettings(profile, Globals.SettingCollection);
        int blocked = ActiveProfileDescriber.CountBlockedByWindows(
            profile, Globals.SettingCollection,
            Globals.GlobalSettingsManager?.GlobalSettings?.BlockedSettings,
            SystemInfo.OSBuildText);

        // The count of settings not applied leaves out those blocked by Windows and is clamped at
        // 0 so it never shows a negative number.
        string status = ActiveProfileDescriber.DescribeStatus(profileName, Math.Max(0, total - applied - blocked));
        if (blocked > 0)
        {
            // Appended instead of replacing the applied/total figures.
            status += " " + ActiveProfileDescriber.DescribeBlockedByWindows(blocked);
        }
        ActiveProfileText.Text = status;
    }

    private void UpdateBaselineStatusText(bool hasBaseline, double compliance)
    {
        if (BaselineStatusText == null)
            return;

        if (!hasBaseline)
        {
            BaselineStatusText.Text = Properties.Resources.PremiumOverview_FixDriftedSettings_NoBaseline;
            BaselineStatusText.Visibility = Visibility.Visible;
        }
        else if (compliance >= 100)
        {
            BaselineStatusText.Visibility = Visibility.Collapsed;
        }
        else
        {
            BaselineStatusText.Text = Properties.Resources.PremiumOverview_FixDriftedSettings_Description;
            BaselineStatusText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Updates the enabled state of the Fix Baseline button based on current baseline state.
    /// Button is only enabled when a baseline exists AND there are drifted settings.
    /// </summary>
    private void UpdateFixButtonState()
    {
        UpdateFixDriftedSettingsPanelVisibility();

        if (FixDriftedSettingsButton == null)
            return;

        bool hasBaseline = _currentAppliedProfile.HasValue ||
                           !string.IsNullOrEmpty(_currentAppliedCustomProfileId);

        if (!hasBaseline)
        {
            FixDriftedSettingsButton.IsEnabled = false;
        }
        else
        {
            double compliance = CalculateCompliancePercentage();
            FixDriftedSettingsButton.IsEnabled = compliance < 100;
        }
    }

    /// <summary>
    /// Shows "fix drifted settings" panel only when enforcement is off (or outside changes are accepted) and settings have drifted from the applied profile.
    /// </summary>
    private void UpdateFixDriftedSettingsPanelVisibility()
    {
        if (FixDriftedSettingsPanel == null)
            return;

        bool hasBaseline = _currentAppliedProfile.HasValue ||
                           !string.IsNullOrEmpty(_currentAppliedCustomProfileId);

        bool enforce = EnforcementCheckBox?.IsChecked == true;
        double compliance = hasBaseline ? CalculateCompliancePercentage() : 0;
        bool hasDrift = hasBaseline && compliance < 100;

        // With enforcement on and external changes accepted, Automatic Protection no longer reverts drift - the user
        // gets a manual action instead.
        bool showFixPanel = hasDrift && (!enforce || AcceptExternalChanges);

        FixDriftedSettingsPanel.Visibility = showFixPanel
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Handles the Fix Baseline button click event.
    /// Applies the currently active baseline to all settings.
    /// </summary>
    private void FixDriftedSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Check if there's a baseline to restore
        bool hasBaseline = _currentAppliedProfile.HasValue ||
                           !string.IsNullOrEmpty(_currentAppliedCustomProfileId);

        if (!hasBaseline)
        {
            return;
        }

        if (PremiumGlobals.PremiumManager?.AskUserToCreateSystemRestorePoint() == false)
        {
            // cancel button was pressed
            return;
        }

        int result;
        using (new WaitCursor())
        {
            var baseline = BuildBaselineDictionary();
            // An empty or missing baseline gives a result of 0, which shows the "nothing changed"
            // message instead of the error.
            result = (baseline?.Count ?? 0) > 0
                ? Globals.SettingCollection!.FixDriftedSettings(baseline!)
                : 0; // no baseline → nothing to fix, not an error
        }

        // Re-apply the enforcement state to the settings
        if (EnforcementCheckBox?.IsChecked == true)
        {
            // Fixing drifted settings can clear enforcement flags, so the enforcement state is
            // applied again after the fix.
            ApplyEnforcementToSettings(true);
        }

        PremiumGlobals.PremiumManager?.RefreshSettings();

        if (result < 0)
        {
            MessageBox.Show(Properties.Resources.Application_Msg_ApplySettings_Error, SharedGlobals.ProductNameLong, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else
        {
            // Success: show confirmation only (status visualization and button states are updated by Refresh)
            string text = result switch
            {
                0 => Properties.Resources.Application_Msg_ApplySettings_Success_0,
                1 => Properties.Resources.Application_Msg_ApplySettings_Success_1,
                _ => string.Format(Properties.Resources.Application_Msg_ApplySettings_Success_N, result),
            };

            MessageBox.Show(text, SharedGlobals.ProductNameLong, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Handles the Set as Baseline button click.
    /// Creates a new custom profile from the current setting state and adopts it as the active baseline.
    /// </summary>
    private void SetAsBaselineButton_Click(object sender, RoutedEventArgs e)
    {
        if (_profileManager == null || Globals.SettingCollection == null)
            return;

        // Confirm before replacing the current baseline so the user does not lose tailored selections accidentally.
        var result = MessageBox.Show(
            Properties.Resources.PremiumOverview_SetAsBaseline_Confirm,
            Properties.Resources.PremiumOverview_SetAsBaseline_Confirm_Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        using (new WaitCursor())
        {
            var profile = _profileManager.CreateOrUpdateTemporaryProfile(Globals.SettingCollection!);
            if (profile == null)
            {
                return;
            }

            // The origin is recorded as CurrentSettings, which tells this baseline apart from a
            // profile applied through a button.
            _activeProfile?.SetAppliedProfile(profile.Id, ActiveProfileOrigin.CurrentSettings);
        }

        // Refresh compliance visualization, doughnut and "Customized" status line
        PremiumGlobals.PremiumManager?.RefreshSettings();

        MessageBox.Show(
            Properties.Resources.PremiumOverview_SetAsBaseline_Success,
            SharedGlobals.ProductNameLong,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Handles the Show Differences button click.
    /// Opens the Settings tab with the settings that differ from the applied profile (drifted from baseline) selected and marked.
    /// </summary>
    private void ShowDifferencesButton_Click(object sender, RoutedEventArgs e)
    {
        var driftedIds = CollectDriftedSettingIds();
        if (driftedIds.Count == 0)
            return;

        PremiumGlobals.PremiumManager?.NavigateToSettingsDifferences(driftedIds);
    }

    /// <summary>
    /// Collects every setting ID that currently drifts from the effective baseline (what actually gets reverted).
    /// </summary>
    private List<string> CollectDriftedSettingIds()
    {
        // Same set the profiles tab uses for the deviation count, so the banner and the view agree.
        return GetProfileDeviations().Select(d => d.SettingId).ToList();
    }

    /// <summary>
    /// Builds the baseline dictionary used for enforcement, status display and drift: the applied profile overlaid
    /// with the enforcement snapshot and pending changes while Automatic Protection is on. Null when no baseline is applied.
    /// </summary>
    private Dictionary<string, bool?>? BuildEffectiveBaseline()
    {
        var baseline = BuildBaselineDictionary();
        if (baseline == null)
            return null;

        if (Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled == true)
            MergeEnforcementSnapshotIntoBaseline(baseline);

        return baseline;
    }

    /// <summary>
    /// Settings that have drifted from the active profile baseline, for the deviation list in the profiles tab.
    /// Based on drift from the profile, so own changes after picking the profile count too.
    /// </summary>
    public List<ProfileDeviation> GetProfileDeviations()
    {
        var result = new List<ProfileDeviation>();
        if (Globals.SettingCollection == null)
            return result;

        var baseline = BuildEffectiveBaseline();
        if (baseline == null)
            return result;

        // Ids protected against changes - reported as such.
        var tamperProtectedIds = new HashSet<string>(
            Globals.GlobalSettingsManager?.GlobalSettings?.TamperProtectedSettings
                ?.Select(e => e.ID) ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        var detections = PremiumGlobals.ExternalChanges;

        foreach (var s in Globals.SettingCollection.Where(s => s.ShowSetting))
        {
            if (!baseline.TryGetValue(s.ID, out var expected) || !s.Enabled.HasValue || s.Enabled == expected)
                continue;

            DateTime? detectedUtc = detections?.GetDetectedUtc(s.ID);
            // Tamper protection is checked before outside detections, so a tamper-protected
            // setting is reported as such even if an outside change was also detected.
            var origin = tamperProtectedIds.Contains(s.ID)
                ? ProfileDeviationOrigin.Defender
                : detectedUtc != null ? ProfileDeviationOrigin.Outside : ProfileDeviationOrigin.Unknown;

            result.Add(new ProfileDeviation(s.ID, expected == true, s.Enabled == true, origin, detectedUtc));
        }

        return result;
    }

    /// <summary>
    /// Returns the effective compliance baseline as a dictionary keyed by setting ID.
    /// Value is true if the setting is expected to be enabled, false if expected disabled.
    /// Returns null when no baseline is active.
    /// </summary>
    public Dictionary<string, bool?>? GetEffectiveBaseline() => BuildEffectiveBaseline();

    /// <summary>
    /// Records per-setting detection timestamps for settings changed outside the app or service.
    /// </summary>
    public void RecordExternalChanges(IReadOnlyList<string> changedSettingIds)
    {
        PremiumGlobals.ExternalChanges?.RecordOutsideChanges(changedSettingIds, BuildEffectiveBaseline(), Globals.SettingCollection);
    }

    /// <summary>
    /// Refreshes the "persist accepted outside changes" checkbox and hint from the global state.
    /// </summary>
    public void UpdateAcceptExternalChangesControls()
    {
        // While a switch is running, the busy state is kept and the checkbox is not resynced.
        if (AcceptExternalChangesCheckBox == null || _acceptExternalChangesBusy)
            return;

        // This flag blocks the CheckedChanged handler, so setting IsChecked from code does not
        // start a service call.
        _syncingAcceptExternalChanges = true;
        try
        {
            AcceptExternalChangesCheckBox.IsChecked = AcceptExternalChanges;
        }
        finally
        {
            _syncingAcceptExternalChanges = false;
        }

        string? reason = null;
        if (!GlobalServiceManager.IsServiceAvailable())
        {
            reason = Properties.Resources.ExternalChanges_Switch_ServiceUnavailable;
        }
        else if (!GlobalServiceManager.IsAcceptExternalChangesSupported)
        {
            reason = Properties.Resources.ExternalChanges_Switch_ServiceTooOld;
        }
        else if (Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled != true)
        {
            // Nothing to accept while Automatic Protection is off - it persists nothing.
            reason = Properties.Resources.ExternalChanges_Switch_EnforcementOff;
        }

        AcceptExternalChangesCheckBox.IsEnabled = reason == null;

        if (AcceptExternalChangesHintText != null)
        {
            AcceptExternalChangesHintText.Text = reason ?? string.Empty;
            AcceptExternalChangesHintText.Visibility = reason == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Handles the 'accept outside changes' checkbox changed event and asks the service to switch the state.
    /// </summary>
    private void AcceptExternalChangesCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingAcceptExternalChanges || AcceptExternalChangesCheckBox == null)
            return;

        bool accept = AcceptExternalChangesCheckBox.IsChecked ?? false;
        // When the checkbox already matches the global state, nothing is sent to the service, so a
        // resync that fires the event does not cause a call.
        if (accept == AcceptExternalChanges)
            return;

        // Switching this off puts outside changes back. If the user cancels, the controls are
        // synced again to show the unchanged state.
        if (!accept && !ConfirmSwitchingOffAcceptExternalChanges())
        {
            UpdateAcceptExternalChangesControls();
            return;
        }

        _acceptExternalChangesBusy = true;
        AcceptExternalChangesCheckBox.IsEnabled = false;

        // The continuation runs on the UI thread, because it changes controls and shows a dialog.
        var ui = TaskScheduler.FromCurrentSynchronizationContext();

        Task.Run(() => GlobalServiceManager.SetAcceptExternalChanges(accept))
            .ContinueWith(task =>
            {
                _acceptExternalChangesBusy = false;

                // A task that faulted or returned null counts as a failure, the same as an
                // explicit false.
                bool success = task.IsCompletedSuccessfully && task.Result == true;
                if (success)
                {
                    Globals.GlobalSettingsManager?.Load();

                    string settingsPath = GlobalSettingsManager.GlobalSettingsFilePath;
                    // The file time is updated after the app's own change, so
                    // RefreshEnforcementState does not load the same file again.
                    if (File.Exists(settingsPath))
                        _lastGlobalSettingsModTime = File.GetLastWriteTimeUtc(settingsPath);

                    // Outside changes that are no longer accepted get put back - reload the registry state
                    if (!accept && Globals.SettingCollection != null)
                    {
                        foreach (var setting in Globals.SettingCollection)
                        {
                            setting.LoadRegistryState();
                        }
                    }
                }
                else
                {
                    string resultText = !task.IsCompletedSuccessfully ? "-" : task.Result?.ToString() ?? "null";
                    Internals.Log?.Warning($"Switching 'accept outside changes' to {accept} failed (result: {resultText}, status: {task.Status}).");
                }

                UpdateAcceptExternalChangesControls();
                PremiumGlobals.PremiumManager?.RefreshSettings();
                UpdateStatusVisualization();
                UpdateFixButtonState();

                if (!success)
                {
                    MessageBox.Show(Properties.Resources.ExternalChanges_Switch_Failed,
                        SharedGlobals.ProductNameLong,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }, ui);
    }

    /// <summary>
    /// Confirms switching off accepting outside changes: those changes get put back on the next enforcement pass.
    /// </summary>
    private bool ConfirmSwitchingOffAcceptExternalChanges()
    {
        var deviations = GetProfileDeviations();
        var mode = Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementMode ?? EnforcementMode.ManualOnly;
        // Defender settings are managed externally by design, so they do not count as outside changes.
        var revertable = deviations.Count(d => d.Origin != ProfileDeviationOrigin.Defender
                                               && (mode == EnforcementMode.Full
                                                   || d.ProfileValue));
        if (revertable == 0)
            return true;

        int remaining = deviations.Count - revertable;

        string message = revertable == 1 ? Properties.Resources.ExternalChanges_SwitchOff_Confirm_1 : string.Format(Properties.Resources.ExternalChanges_SwitchOff_Confirm_N, revertable);
        if (remaining > 0)
        {
            message += Environment.NewLine + Environment.NewLine
                       + (remaining == 1 ? Properties.Resources.ExternalChanges_SwitchOff_Remaining_1 : string.Format(Properties.Resources.ExternalChanges_SwitchOff_Remaining_N, remaining));
        }

        var buttons = new MessageBoxEx.MessageBoxButtonOverride
        {
            Button1 = Properties.Resources.ExternalChanges_SwitchOff_Button_Reset,
            Button2 = Properties.Resources.ExternalChanges_SwitchOff_Button_Review,
            Button4 = MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel,
            // Reviewing the changes is the default.
            DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
            CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button4
        };

        var (result, _) = MessageBoxEx.Show(message, SharedGlobals.ProductNameLong, buttons, MessageBoxImage.Question, noWindowOwner: false, showDontShowAgainCheckBox: false);
        var translated = MessageBoxEx.TranslateMessageBoxResult(result);

        // Only the Reset button lets the switch-off go ahead.
        if (translated == MessageBoxEx.MessageBoxButtonOverride.Button.Button1)
            return true;

        if (translated == MessageBoxEx.MessageBoxButtonOverride.Button.Button2)
            PremiumGlobals.PremiumManager?.ShowProfileDeviationsDialog();

        // Leave the checkbox on - the user declined or went to review the changes.
        return false;
    }

    /// <summary>
    /// Shows the "set" action progress (enabling/disabling Automatic Protection) by the 'enforcement' checkbox.
    /// </summary>
    private void SetEnforcementBusy(string? message)
    {
        if (EnforcementProgressPanel == null)
            return;

        if (string.IsNullOrEmpty(message))
        {
            EnforcementProgressPanel.Visibility = Visibility.Collapsed;
            EnforcementProgressText.Text = string.Empty;
        }
        else
        {
            EnforcementProgressText.Text = message;
            EnforcementProgressPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Enables the enforcement checkbox only when the service is available (after a connect attempt).
    /// Called by PremiumManager at startup so the user does not see a gray checkbox they cannot use.
    /// </summary>
    public void UpdateEnforcementControlsEnabledState()
    {
        if (EnforcementCheckBox == null)
            return;

        // While an enable or disable runs in the background, the checkbox stays disabled even if
        // the service is available.
        if (EnforcementProgressPanel?.Visibility == Visibility.Visible)
            return; //  background enable/disable operation in progress - do not override the busy state

        EnforcementCheckBox.IsEnabled = GlobalServiceManager.IsServiceAvailable();
        UpdateAcceptExternalChangesControls();
    }

    /// <summary>
    /// Appends the error code behind the error shown to the user; the log keeps the same code, so a screenshot of the dialog
    /// identifies the exact failing step.
    /// </summary>
    private static string WithEnforcementCode(string message, string code, string separator)
        => message + separator + string.Format(Properties.Resources.PremiumOverview_Enforcement_ErrorCode, code);

    /// <summary>
    /// Builds a user-facing error message for an enforcement toggle failure. Logs the exception details; the dialog shows a code-tagged message.
    /// </summary>
    private static string DescribeEnforcementFailure(Task<bool?> task)
    {
        string separator = Environment.NewLine + Environment.NewLine;

        // Faulted tasks are handled first, because reading Result on a faulted task would throw.
        if (task.IsFaulted && task.Exception != null)
        {
            string errorMessage = task.Exception.GetBaseException().Message;
            Internals.Log?.Warning($"Automatic protection toggle failed with an exception ({EnforcementCodeException}): {errorMessage}");
            return WithEnforcementCode(string.Format(Properties.Resources.PremiumOverview_Enforcement_ErrorMessage, errorMessage), EnforcementCodeException, separator);
        }

        if (task.IsCompletedSuccessfully && task.Result == false)
        {
            Internals.Log?.Warning($"Automatic protection toggle rejected by the service ({EnforcementCodeServiceRejected}) - see the service log for the failing step (AP-11, AP-12 or AP-13).");
            return WithEnforcementCode(Properties.Resources.PremiumOverview_Enforcement_ServiceRejectedMessage, EnforcementCodeServiceRejected, separator);
        }

        if (task.IsCompletedSuccessfully && task.Result == null)
        {
            Internals.Log?.Warning($"Automatic protection toggle got no usable answer from the service ({EnforcementCodeNoResponse}: timeout, closed pipe or version mismatch).");
            return WithEnforcementCode(Properties.Resources.PremiumOverview_Enforcement_ServiceNoResponseMessage, EnforcementCodeNoResponse, separator);
        }

        Internals.Log?.Warning($"Automatic protection toggle did not complete ({EnforcementCodeUnknown}, status: {task.Status}).");
        return WithEnforcementCode(Properties.Resources.PremiumOverview_Enforcement_UpdateFailedMessage, EnforcementCodeUnknown, separator);
    }

    /// <summary>
    /// Handles the 'enforcement' checkbox changed event.
    /// </summary>
    private void EnforcementCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // Changes made from code set _isInitializing around the assignment, so they do not reach
        // the service.
        if (_isInitializing)
            return;

        if (EnforcementCheckBox == null)
            return;

        bool newEnforcementState = EnforcementCheckBox.IsChecked ?? false;
        bool previousEnforcement = Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled ?? false;

        // Ask the service to persist and apply immediately. Only refresh the UI on success.
        if (!GlobalServiceManager.IsServiceAvailable())
        {
            // When the service is not available, the checkbox goes back to the persisted state
            // before the message is shown.
            _isInitializing = true;
            try
            {
                EnforcementCheckBox.IsChecked = previousEnforcement;
            }
            finally
            {
                _isInitializing = false;
            }

            Internals.Log?.Warning($"Automatic protection toggle skipped ({EnforcementCodeServiceUnavailable}): the service is not available.");

            MessageBox.Show(
                WithEnforcementCode(Properties.Resources.PremiumOverview_Enforcement_ServiceUnavailableMessage, EnforcementCodeServiceUnavailable, Environment.NewLine + Environment.NewLine),
                SharedGlobals.ProductNameLong,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // While the service applies or reverts the profile, ignore further changes so work cannot run concurrently
        EnforcementCheckBox.IsEnabled = false;
        SetEnforcementBusy(newEnforcementState
            ? Properties.Resources.PremiumOverview_Enforcement_Enabling
            : Properties.Resources.PremiumOverview_Enforcement_Disabling);

        if (newEnforcementState)
        {
            // When enabling, the panels are updated right away so the fix panel hides during the
            // service call. When disabling, the UI waits for the result.
            UpdateFixDriftedSettingsPanelVisibility();
            UpdateStatusVisualization();
        }

        var ui = TaskScheduler.FromCurrentSynchronizationContext();

        Task.Run(() => GlobalServiceManager.SetProfileEnforcement(newEnforcementState))
            .ContinueWith(task =>
            {
                SetEnforcementBusy(null);
                // The checkbox is enabled again here whatever the outcome, so a failure does not
                // leave it locked.
                EnforcementCheckBox.IsEnabled = true;

                bool success = task.IsCompletedSuccessfully && task.Result == true;
                if (!success)
                {
                    // Revert UI to the previous state when the service call fails
                    _isInitializing = true;
                    try
                    {
                        EnforcementCheckBox.IsChecked = previousEnforcement;
                    }
                    finally
                    {
                        _isInitializing = false;
                    }

                    UpdateFixDriftedSettingsPanelVisibility();
                    UpdateStatusVisualization();
                    UpdateEnforcementStatusText();

                    MessageBox.Show(DescribeEnforcementFailure(task),
                        SharedGlobals.ProductNameLong,
                        MessageBoxButton.OK,
                        task.IsFaulted ? MessageBoxImage.Error : MessageBoxImage.Warning);
                    return;
                }

                // Settings and registry state are reloaded first, so the revert check below
                // compares against the state after the service acted.
                Globals.GlobalSettingsManager?.Load();

                if (Globals.SettingCollection != null)
                {
                    foreach (var setting in Globals.SettingCollection)
                    {
                        setting.LoadRegistryState();
                    }
                }

                if (newEnforcementState && Globals.SettingCollection != null)
                {
                    var baseline = BuildBaselineDictionary();
                    if (baseline != null && baseline.Count > 0)
                    {
                        // The snapshot is merged before the filter, so snapshot values that turn a
                        // setting off are removed in the modes that are not Full.
                        MergeEnforcementSnapshotIntoBaseline(baseline);
                        FilterBaselineByEnforcementMode(baseline);

                        var revertedIds = new List<string>();
                        foreach (var kvp in baseline)
                        {
                            var setting = Globals.SettingCollection.ResolveById(kvp.Key);
                            // A null expected value counts as false in this comparison.
                            if (setting != null && setting.Enabled.HasValue && setting.Enabled != kvp.Value.GetValueOrDefault())
                            {
                                revertedIds.Add(kvp.Key);
                            }
                        }

                        // When outside changes are accepted, the current values are not reverted and no warning is shown.
                        bool acceptedExternalChanges = AcceptExternalChanges;

                        if (baseline.Count > 0)
                        {
                            // With outside changes accepted, the current values are not written
                            // back, but the snapshot is still persisted.
                            if (!acceptedExternalChanges)
                                Globals.SettingCollection.SetRegSettings(baseline);

                            if (!GlobalServiceManager.PersistEnforcedSettings(baseline).GetValueOrDefault())
                            {
                                Internals.Log?.Debug("Failed to persist full Automatic Protection baseline snapshot");
                            }
                        }

                        // Notify the user about the settings that were put back
                        if (revertedIds.Count > 0 && !acceptedExternalChanges)
                        {
                            PremiumGlobals.PremiumManager?.NotifySettingsEnforced(revertedIds);
                        }
                    }
                }

                ApplyEnforcementToSettings(newEnforcementState);

                PremiumGlobals.PremiumManager?.RefreshSettings();

                UpdateStatusVisualization();
                UpdateFixButtonState();
                UpdateStatistics();
                UpdateInformationPanel();
                UpdateEnforcementStatusText();

                // Refresh the enforcement info
                PremiumGlobals.PremiumManager?.RefreshEnforcementInfo();

                // Update tray menu checkbox to reflect the new state
                UpdateTrayEnforceSettingsCheckState();
                UpdateAcceptExternalChangesControls();

                string message = newEnforcementState
                    ? Properties.Resources.PremiumOverview_Enforcement_EnabledMessage
                    : Properties.Resources.PremiumOverview_Enforcement_DisabledMessage;

                MessageBox.Show(message,
                    SharedGlobals.ProductNameLong,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }, ui);
    }

    /// <summary>
    /// Applies default profile as baseline.
    /// </summary>
    public void ApplyDefaultProfileAsBaseline(ProfileType profileType)
    {
        if (Globals.SettingCollection == null)
            return;

        if (PremiumGlobals.PremiumManager?.AskUserToCreateSystemRestorePoint() == false)
        {
            // cancel button was pressed
            return;
        }

        int result;
        using (UndoRecorder.BeginOperation(profileType == ProfileType.AllSettings ? UndoSourceKind.AllApply : UndoSourceKind.RecommendedApply))
        using (new WaitCursor())
        {
            result = profileType switch
            {
                ProfileType.RecommendedOnly       => Globals.SettingCollection.SetEnabled(RecommendationType.Recommended, true),
                ProfileType.RecommendedAndLimited => Globals.SettingCollection.SetEnabled(RecommendationType.Recommended | RecommendationType.Limited, true),
                ProfileType.AllSettings           => Globals.SettingCollection.SetEnabled(RecommendationType.Recommended | RecommendationType.Limited | RecommendationType.Default, true),
                _                                 => 0,
            };
        }

        // Store as Manual (Button → Manual) and persist true origin
        _activeProfile?.SetAppliedDefaultProfile((int)profileType + 1, ActiveProfileOrigin.Manual);

        // Update status visualization since we now have a new baseline
        UpdateStatusVisualization();
        UpdateFixButtonState();
        UpdateStatistics();

        if (result < 0)
        {
            MessageBox.Show(Properties.Resources.Application_Msg_ApplySettings_Error, SharedGlobals.ProductNameLong, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else if (result >= 0)
        {
            string text = result switch
            {
                0 => Properties.Resources.Application_Msg_ApplySettings_Success_0,
                1 => Properties.Resources.Application_Msg_ApplySettings_Success_1,
                _ => string.Format(Properties.Resources.Application_Msg_ApplySettings_Success_N, result),
            };

            MessageBox.Show(text, SharedGlobals.ProductNameLong, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Applies a custom profile as baseline.
    /// </summary>
    public void ApplyCustomProfileAsBaseline(string profileId)
    {
        if (_profileManager == null || Globals.SettingCollection == null)
            return;

        if (PremiumGlobals.PremiumManager?.AskUserToCreateSystemRestorePoint() == false)
        {
            // cancel button was pressed
            return;
        }

        int result;
        // The apply is wrapped in an undo operation, so the whole profile can be undone as one
        // step.
        using (UndoRecorder.BeginOperation(UndoSourceKind.CustomProfile))
        {
            using (new WaitCursor())
            {
                result = _profileManager.ApplyProfile(profileId, Globals.SettingCollection);
            }
        }

        if (result >= 0)
        {
            // Track the applied profile state
            _activeProfile?.SetAppliedProfile(profileId, ActiveProfileOrigin.Manual);

            // Update status visualization since we now have a new baseline
            UpdateStatusVisualization();
            UpdateFixButtonState();
            UpdateStatistics();

            string text = result switch
            {
                0 => Properties.Resources.Application_Msg_ApplySettings_Success_0,
                1 => Properties.Resources.Application_Msg_ApplySettings_Success_1,
                _ => string.Format(Properties.Resources.Application_Msg_ApplySettings_Success_N, result),
            };

            MessageBox.Show(text, SharedGlobals.ProductNameLong, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            var profile = _profileManager.Profiles.FindById(profileId);
            MessageBox.Show(
                string.Format(Properties.Resources.CustomProfile_Apply_Error, profile?.Name ?? profileId),
                SharedGlobals.ProductNameLong,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Checks whether the current in-memory setting state enables every setting of the selected default profile.
    /// </summary>
    private bool DoesCurrentStateMatchDefaultProfile(ProfileType profileType)
    {
        if (Globals.SettingCollection == null)
            return false;

        var profileRecommendations = GetRecommendationTypesForProfile(profileType);

        foreach (var setting in Globals.SettingCollection.Where(s => s.ShowSetting))
        {
            bool expected = (profileRecommendations & setting.Recommendation) != 0;
            if (expected && !setting.Enabled.GetValueOrDefault())
                return false;
        }

        return true;
    }

    /// <summary>
    /// Performs a non-interactive startup synchronization check: migrates the legacy baseline state and
    /// refreshes the status.
    /// </summary>
    public void PerformStartupSyncCheck()
    {
        try
        {
            // Performs a one-time migration from the legacy pinned-profile keys to the shared baseline state.
            _activeProfile?.MigrateLegacyBaseline();

            // Update UI after determining the applied profile
            UpdateStatusVisualization();
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug(ex, "Failed to perform startup sync check");
        }
    }

    /// <summary>
    /// Updates the current baseline (profile or custom profile) to include user-deselected settings
    /// as false, while keeping all other settings unchanged.
    /// This implements the baseline update behavior when user manually deselects settings that are enabled in the baseline.
    /// </summary>
    public void UpdateBaselineForUserChange()
    {
        if (EnforcementCheckBox?.IsChecked != true)
        {
            return;
        }

        if (Globals.SettingCollection == null)
        {
            return;
        }

        try
        {
            if (_profileManager == null)
                return;

            string? customProfileId = _currentAppliedCustomProfileId;

            // Capture everything the accept decision depends on before touching the baseline: a default profile
            // is replaced by a custom one below, so the previous state must be read here.
            var previousBaseline = BuildBaselineDictionary();
            var outsideChanges = PremiumGlobals.ExternalChanges?.GetRecordedIds();

            bool hasCustomProfile = !string.IsNullOrEmpty(customProfileId) &&
                                   !DefaultProfileProvider.IsDefaultProfileId(customProfileId);

            if (hasCustomProfile)
            {
                _profileManager.UpdateProfileWithCurrentSettings(customProfileId!, Globals.SettingCollection);

                // A profile never records an outside change as an intended value.
                KeepOutsideChangesOutOfProfile(customProfileId!, previousBaseline, outsideChanges);
            }
            else
            {
                var tempProfile = _profileManager.CreateOrUpdateTemporaryProfile(Globals.SettingCollection);
                if (tempProfile != null)
                {
                    KeepOutsideChangesOutOfProfile(tempProfile.Id, previousBaseline, outsideChanges);
                    _activeProfile?.SetBaselineProfile(tempProfile.Id);
                }
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Failed to update baseline for user change: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes sure outside changes never end up as intended values in the profile: for each recorded outside change
    /// that deviates from the previous baseline, the profile keeps the previous baseline value.
    /// </summary>
    private void KeepOutsideChangesOutOfProfile(string profileId, Dictionary<string, bool?>? previousBaseline, HashSet<string>? outsideChanges)
    {
        if (_profileManager == null || Globals.SettingCollection == null || previousBaseline == null
            || outsideChanges == null || outsideChanges.Count == 0)
        {
            return;
        }

        var profile = _profileManager.GetProfile(profileId);
        if (profile == null)
            return;

        var entries = CustomProfileManager.GetProfileEntries(profile);
        bool changed = false;

        foreach (var id in outsideChanges)
        {
            // Only settings that currently deviate from the previous baseline keep the baseline's value in the profile.
            if (!previousBaseline.TryGetValue(id, out var baselineValue) || !ProfileExpectations.IsDeviation(Globals.SettingCollection!.ResolveById(id), baselineValue))
                continue;

            var entry = entries.FirstOrDefault(e => string.Equals(e.ID, id, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                // A missing entry is added with the previous baseline value. A null baseline value
                // is written as false.
                entries.Add(new SettingCollection.SettingFileEntry { ID = id, Enabled = baselineValue == true });
                changed = true;
            }
            else if (entry.Enabled != (baselineValue == true))
            {
                entry.Enabled = baselineValue == true;
                changed = true;
            }
        }

        if (changed)
            _profileManager.UpdateProfile(profileId, newSettings: entries);
    }

    public void UpdateLogPreview()
    {
        // Preview removed intentionally
    }

    private void LogPreviewFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing)
            return;

        UpdateLogPreview();
    }

    private void ViewAllLogsButton_Click(object sender, RoutedEventArgs e)
    {
        PremiumGlobals.PremiumManager?.OpenLogDialog();
    }

    /// <summary>
    /// Updates the information panel with current status and recommendations.
    /// </summary>
    private void UpdateInformationPanel()
    {
        try
        {
            if (InformationPanel != null)
            {
                bool enforce;
                if (Globals.GlobalSettingsManager?.GlobalSettings != null)
                {
                    enforce = Globals.GlobalSettingsManager.GlobalSettings.ProfileEnforcementEnabled;
                }
                else
                {
                    Internals.Log?.Debug("GlobalSettingsManager unavailable; falling back to checkbox state for information panel.");
                    enforce = EnforcementCheckBox?.IsChecked == true;
                }

                InformationPanel.UpdateInformation(enforce);
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Failed to update information panel: {ex.Message}");
        }
    }

    /// <summary>
    /// Updates the inline Windows Insider ADMX notice visibility.
    /// Shown while WindowsInsiderSettingsRelaxed is true; when no setting is actually relaxed anymore
    /// (user chose "restore recommendation" in the dialog, or all controls are back in the recommendation),
    /// clears the flag so the notice disappears.
    /// </summary>
    private void UpdateWindowsInsiderNotice()
    {
        try
        {
            if (WindowsInsiderNoticeSection == null)
            {
                return;
            }

            var userSettings = AppConfig.UserSettingsManager?.UserSettings;
            bool requested = userSettings?.WindowsInsiderSettingsRelaxed ?? false;

            // If a previous toggle was relaxed but the underlying setting collection no longer
            // reports any relaxed item (e.g. app restart, or the user already chose "restore
            // recommendation"), clear the flag so the notice stays hidden.
            if (requested && !WindowsInsiderConflicts.AnyRelaxed(Globals.SettingCollection))
            {
                if (userSettings != null)
                {
                    userSettings.WindowsInsiderSettingsRelaxed = false;
                    AppConfig.UserSettingsManager?.Save();
                }
                requested = false;
            }

            WindowsInsiderNoticeSection.Visibility = requested ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Failed to update Windows Insider notice: {ex.Message}");
            if (WindowsInsiderNoticeSection != null)
            {
                WindowsInsiderNoticeSection.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Refreshes enforcement checkbox state.
    /// This is called when the tab is navigated to to ensure state is up-to-date.
    /// </summary>
    private void RefreshEnforcementState()
    {
        if (Globals.GlobalSettingsManager == null || EnforcementCheckBox == null)
            return;

        // A disabled checkbox means an operation is running or the service is unavailable, so no
        // reload is done.
        if (!EnforcementCheckBox.IsEnabled)
            return;

        try
        {
            string settingsPath = GlobalSettingsManager.GlobalSettingsFilePath;
            if (!File.Exists(settingsPath))
                return;

            DateTime currentModTime = File.GetLastWriteTimeUtc(settingsPath);
            // The settings file is loaded again only when it is newer than the last one seen.
            // Changes the app writes itself update this time so they are skipped.
            if (currentModTime <= _lastGlobalSettingsModTime)
                return;

            if (Globals.GlobalSettingsManager.Load() != GlobalSettingsManager.LoadResult.Success)
                return;

            _lastGlobalSettingsModTime = currentModTime;

            UpdateAcceptExternalChangesControls();

            bool enforcementEnabled = Globals.GlobalSettingsManager.GlobalSettings.ProfileEnforcementEnabled;
            bool? currentCheckboxState = EnforcementCheckBox.IsChecked;

            if (currentCheckboxState == enforcementEnabled)
                return;

            // Setting IsChecked from code would otherwise fire the handler and send a toggle
            // request to the service.
            _isInitializing = true;
            try
            {
                EnforcementCheckBox.IsChecked = enforcementEnabled;
            }
            finally
            {
                _isInitializing = false;
            }

            // Explicitly apply enforcement to settings (event handler is not triggered during _isInitializing)
            ApplyEnforcementToSettings(enforcementEnabled);
            UpdateFixDriftedSettingsPanelVisibility();
            UpdateAcceptExternalChangesControls();
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Failed to refresh enforcement state: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies or removes enforcement setting to all settings in the collection.
    /// </summary>
    /// <param name="enforce">True to apply enforcement, false to remove</param>
    private void ApplyEnforcementToSettings(bool enforce)
    {
        if (Globals.SettingCollection == null)
            return;

        // Only disabling clears the flags. When enforce is true, the flags already on the settings
        // are kept and the grid is just refreshed.
        if (!enforce)
        {
            foreach (var setting in Globals.SettingCollection)
            {
                setting.EnforceSetting = null;
            }
        }

        PremiumGlobals.PremiumManager?.RefreshSettingsDataGrid();
    }

    /// <summary>
    /// Updates the statistics display with current values.
    /// </summary>
    private void UpdateStatistics()
    {
        try
        {
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Failed to update statistics: {ex.Message}");
        }
    }

    /// <summary>
    /// Refreshes the RecallTerminator status; while the tab is hidden the refresh is deferred until it becomes visible.
    /// </summary>
    private void UpdateRecallTerminatorStatus()
    {
        if (!IsVisible)
        {
            // While the tab is hidden the refresh is deferred, and the IsVisibleChanged handler
            // runs it once the tab is visible again.
            _recallStatusRefreshPendingWhileHidden = true;
            return;
        }

        _recallStatusRefreshPendingWhileHidden = false;

        try
        {
            if (RecallTerminatorStatusDisplay != null)
            {
                RecallTerminatorStatusDisplay.UpdateStatus(false);
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Failed to update RecallTerminator status: {ex.Message}");
        }
    }
    #region Tray Icon Management

    /// <summary>
    /// Gets the taskbar notification icon.
    /// </summary>
    public NativeNotifyIcon? TaskbarIcon => _taskbarIcon;

    /// <summary>
    /// Initializes the tray icon and context menu.
    /// Must be called after InitializeComponent().
    /// </summary>
    public void InitializeTrayIcon(Window mainWindow, Action openAboutDialog, Action openOnlineHelp)
    {
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        _openAboutDialog = openAboutDialog ?? throw new ArgumentNullException(nameof(openAboutDialog));
        _openOnlineHelp = openOnlineHelp ?? throw new ArgumentNullException(nameof(openOnlineHelp));

        try
        {
            // Windows 11 build 22000 or later: no mnemonics in tray menus
            string tooltipText = Environment.OSVersion.Version.Build < 22000
                ? SharedGlobals.ProductNameLong.Replace("&", "&&")
                : SharedGlobals.ProductNameLong;
            _taskbarIcon = new NativeNotifyIcon("pack://application:,,,/Resources/appicon.ico", tooltipText);

            // Assign context menu and click handlers
            _taskbarIcon.ContextMenu = TrayMenuHost.ContextMenu;
            // Left click and double click share one command, and both restore the window.
            var restoreCommand = new RelayCommand(RestoreMainWindow);
            _taskbarIcon.LeftClickCommand = restoreCommand;
            _taskbarIcon.DoubleClickCommand = restoreCommand;

            // Initialize enforcement checkbox state in tray menu
            UpdateTrayEnforceSettingsCheckState();

            // Initialize tooltip with current enforcement/compliance state
            UpdateTrayIconStatus();

            // Subscribe to window events for state management
            _mainWindow.StateChanged += TrayIcon_MainWindowStateChanged;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error initializing tray icon: {ex.Message}");
        }
    }

    /// <summary>
    /// Disposes the tray icon and unsubscribes from window events.
    /// </summary>
    public void DisposeTrayIcon()
    {
        if (_mainWindow != null)
        {
            _mainWindow.StateChanged -= TrayIcon_MainWindowStateChanged;
        }

        _taskbarIcon?.Dispose();
        _taskbarIcon = null;
    }

    /// <summary>
    /// Minimizes the main window to tray because the X button was pressed, showing a one-time balloon hint.
    /// </summary>
    public void MinimizeToTrayFromClosing()
    {
        try
        {
            if (_mainWindow != null)
            {
                _mainWindow.ShowInTaskbar = false;
                _mainWindow.Hide();
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error minimizing to tray: {ex.Message}");
        }

        try
        {
            bool shown = AppConfig.UserSettingsManager?.UserSettings?.BackgroundNotificationShown == true;
            // Both the flag for this session and the saved setting are checked, so the hint shows
            // at most once over all sessions.
            if (!_minimizedToTrayFromCloseHintShown && !shown)
            {
                _minimizedToTrayFromCloseHintShown = true;
                // Persist so the hint does not repeat on later close-to-tray actions
                if (AppConfig.UserSettingsManager != null && AppConfig.UserSettingsManager.UserSettings != null)
                {
                    AppConfig.UserSettingsManager.UserSettings.BackgroundNotificationShown = true;
                    AppConfig.UserSettingsManager.Save();
                }

                _taskbarIcon?.ShowBalloonTip(3000, SharedGlobals.ProductNameLong,
                    Properties.Resources.TrayIcon_MinimizedToTray, System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error showing minimize-to-tray notification: {ex.Message}");
        }
    }

    /// <summary>
    /// Restores the main window from tray (brings it to foreground).
    /// </summary>
    private void RestoreMainWindow()
    {
        // Invoke is used so the restore runs on the window's thread even when a click comes from
        // another thread.
        _mainWindow?.Dispatcher.Invoke(() =>
        {
            try
            {
                _mainWindow.RestoreToForeground();
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug($"Error restoring window: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Handles main window state changes.
    /// </summary>
    private void TrayIcon_MainWindowStateChanged(object? sender, EventArgs e)
    {
    }

    /// <summary>
    /// Updates the 'enforce settings' checkbox state in the tray menu to reflect the current state.
    /// </summary>
    private void UpdateTrayEnforceSettingsCheckState()
    {
        if (TrayMenu_EnforceSettings == null || Globals.GlobalSettingsManager == null)
            return;

        try
        {
            Globals.GlobalSettingsManager.Load();
            TrayMenu_EnforceSettings.IsChecked = Globals.GlobalSettingsManager.GlobalSettings?.ProfileEnforcementEnabled ?? false;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error updating tray enforce settings state: {ex.Message}");
        }
    }

    /// <summary>
    /// Updates the tray icon to show profile state: Warning (baseline not fully applied and Automatic Protection off),
    /// OK (Automatic Protection on), or the default icon otherwise.
    /// </summary>
    public void UpdateTrayIconStatus()
    {
        if (_taskbarIcon == null)
            return;

        try
        {
            bool hasBaseline = _currentAppliedProfile.HasValue ||
                               !string.IsNullOrEmpty(_currentAppliedCustomProfileId);

            bool enforcementEnabled = Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled ?? false;
            double compliance = hasBaseline ? CalculateCompliancePercentage() : 0;

            // Without a baseline there is nothing to warn about, so the state counts as compliant.
            bool baselineCompliant = !hasBaseline || compliance >= 100;

            // The warning shows only while Automatic Protection is off, because with it on the
            // service puts drifted settings back.
            bool showWarning = !baselineCompliant && !enforcementEnabled;

            string iconUri;
            string tooltipText;
            if (showWarning)
            {
                iconUri = "pack://application:,,,/MelsaRa.ShutUp10.Lib.Premium;component/Resources/icons/tray-warning.ico";
                tooltipText = Properties.Resources.TrayIcon_Tooltip_Warning;
            }
            else if (enforcementEnabled)
            {
                iconUri = "pack://application:,,,/MelsaRa.ShutUp10.Lib.Premium;component/Resources/icons/tray-ok.ico";
                tooltipText = Properties.Resources.TrayIcon_Tooltip_OK;
            }
            else
            {
                iconUri = "pack://application:,,,/Resources/appicon.ico";
                tooltipText = SharedGlobals.ProductNameLong;
            }

            if (Environment.OSVersion.Version.Build < 22000)
            {
                tooltipText = tooltipText.Replace("&", "&&");
            }

            _taskbarIcon.UpdateIcon(iconUri);
            _taskbarIcon.ToolTipText = tooltipText;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error updating tray icon status: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles the OpenMainWindow menu item click.
    /// </summary>
    private void TrayMenu_OpenMainWindow_Click(object sender, RoutedEventArgs e)
    {
        RestoreMainWindow();
    }

    /// <summary>
    /// Handles the ActivityLog menu item click.
    /// </summary>
    private void TrayMenu_ActivityLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _mainWindow?.Dispatcher.Invoke(() =>
            {
                PremiumGlobals.PremiumManager?.OpenLogDialog();
            });
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error opening activity log from tray: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles the About menu item click.
    /// </summary>
    private void TrayMenu_About_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _mainWindow?.Dispatcher.Invoke(() =>
            {
                _openAboutDialog?.Invoke();
            });
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error opening About dialog from tray: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles the OnlineHelp menu item click.
    /// </summary>
    private void TrayMenu_OnlineHelp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _mainWindow?.Dispatcher.Invoke(() =>
            {
                _openOnlineHelp?.Invoke();
            });
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error opening Online Help from tray: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds a short user-facing error message for a failed enforcement toggle from the tray menu (code-tagged, see AP-xx codes).
    /// </summary>
    private static string DescribeEnforcementFailureForTray(Task<bool?> task)
    {
        string separator = Environment.NewLine;

        if (task.IsCompletedSuccessfully && task.Result == false)
        {
            return WithEnforcementCode(Properties.Resources.TrayIcon_EnforcementServiceRejected, EnforcementCodeServiceRejected, separator);
        }

        if (task.IsCompletedSuccessfully && task.Result == null)
        {
            return WithEnforcementCode(Properties.Resources.TrayIcon_EnforcementServiceNoResponse, EnforcementCodeNoResponse, separator);
        }

        return WithEnforcementCode(Properties.Resources.TrayIcon_EnforcementUpdateFailed, task.IsFaulted ? EnforcementCodeException : EnforcementCodeUnknown, separator);
    }

    /// <summary>
    /// Handles the EnforceSettings menu item click.
    /// Calls the service to toggle without opening the main window.
    /// </summary>
    private void TrayMenu_EnforceSettings_Click(object sender, RoutedEventArgs e)
    {
        if (TrayMenu_EnforceSettings == null)
            return;

        bool newState = TrayMenu_EnforceSettings.IsChecked;

        if (!GlobalServiceManager.IsServiceAvailable())
        {
            // The tray item has already toggled itself on click, so it is set back when the
            // service is missing.
            TrayMenu_EnforceSettings.IsChecked = !newState;

            Internals.Log?.Warning($"Automatic protection toggle from the tray skipped ({EnforcementCodeServiceUnavailable}): the service is not available.");

            _taskbarIcon?.ShowBalloonTip(3000, SharedGlobals.ProductNameLong,
                WithEnforcementCode(Properties.Resources.TrayIcon_ServiceNotAvailable, EnforcementCodeServiceUnavailable, Environment.NewLine),
                System.Windows.Forms.ToolTipIcon.Warning);
            return;
        }

        // Same busy state as the main-window checkbox while the service switches the state.
        EnforcementCheckBox.IsEnabled = false;
        SetEnforcementBusy(newState
            ? Properties.Resources.PremiumOverview_Enforcement_Enabling
            : Properties.Resources.PremiumOverview_Enforcement_Disabling);

        var ui = TaskScheduler.FromCurrentSynchronizationContext();

        Task.Run(() => GlobalServiceManager.SetProfileEnforcement(newState))
            .ContinueWith(task =>
            {
                SetEnforcementBusy(null);
                EnforcementCheckBox.IsEnabled = true;

                bool success = task.IsCompletedSuccessfully && task.Result == true;
                if (success)
                {
                    Globals.GlobalSettingsManager?.Load();

                    // Keep the main-window checkbox in sync with the tray checkbox
                    _isInitializing = true;
                    try
                    {
                        EnforcementCheckBox.IsChecked = newState;
                    }
                    finally
                    {
                        _isInitializing = false;
                    }

                    // Enabling also migrates the default baseline of Automatic Protection
                    if (newState)
                    {
                        // Enabling from the tray skips the snapshot steps of the checkbox handler,
                        // so only the default baseline migration runs here.
                        MigrateAutomaticProtectionDefaultBaseline();
                    }

                    UpdateEnforcementStatusText();
                    UpdateTrayIconStatus();
                    UpdateAcceptExternalChangesControls();

                    string message = newState
                        ? Properties.Resources.TrayIcon_EnforcementEnabled
                        : Properties.Resources.TrayIcon_EnforcementDisabled;

                    _taskbarIcon?.ShowBalloonTip(
                        3000,
                        SharedGlobals.ProductNameLong,
                        message,
                        System.Windows.Forms.ToolTipIcon.Info);
                }
                else
                {
                    // Revert tray menu checkbox on failure
                    TrayMenu_EnforceSettings.IsChecked = !newState;

                    _taskbarIcon?.ShowBalloonTip(
                        3000,
                        SharedGlobals.ProductNameLong,
                        DescribeEnforcementFailureForTray(task),
                        System.Windows.Forms.ToolTipIcon.Warning);
                }
            }, ui);
    }

    /// <summary>
    /// Handles the Exit menu item click.
    /// </summary>
    private void TrayMenu_Exit_Click(object sender, RoutedEventArgs e)
    {
        _mainWindow?.Dispatcher.Invoke(() =>
        {
            try
            {
                bool enforcementEnabled = Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled ?? false;
                string message = enforcementEnabled
                    ? Properties.Resources.PremiumClose_TrayExit_MessageWithEnforcement
                    : Properties.Resources.PremiumClose_TrayExit_Message;

                var buttonOverride = new MessageBoxEx.MessageBoxButtonOverride
                {
                    Button2 = Properties.Resources.PremiumClose_MenuExit_Exit,
                    Button4 = MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel,
                    DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
                    CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button4
                };

                var (result, _) = MessageBoxEx.Show(
                    message,
                    Properties.Resources.PremiumClose_TrayExit_Title,
                    buttonOverride,
                    MessageBoxImage.Warning,
                    noWindowOwner: false,
                    showDontShowAgainCheckBox: true);

                // The Exit button is mapped to Yes here; anything else, including Cancel, keeps
                // the app running.
                if (result != MessageBoxResult.Yes)
                    return;

                // Tray Exit is an explicit user intent: mark the taskbar icon as user-exiting
                // so Window_Closing skips the minimize-to-tray interception and falls through
                // to normal close logic (which shuts tray icon down and exits the process).
                if (_taskbarIcon != null)
                {
                    _taskbarIcon.IsExiting = true;
                }

                _mainWindow?.Close();
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug($"Error exiting application from tray: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Simple command that runs an action; used for the tray icon clicks.
    /// </summary>
    private sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler? CanExecuteChanged
        {
            // The command can always execute, so the event never fires and its accessors store
            // nothing.
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute();
    }

    #endregion
}
