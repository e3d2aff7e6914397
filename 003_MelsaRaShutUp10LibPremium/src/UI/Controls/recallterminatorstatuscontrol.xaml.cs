using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Properties;
using MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Controls;
using MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Logic;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.UI.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// AI Protection status control showing Copilot blocking and AI data removal status
    /// </summary>
    public partial class RecallTerminatorStatusControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Generation counter incremented on every UpdateStatus call.
        /// Used to prevent stale background results from overwriting
        /// the UI after a newer refresh has started.
        /// </summary>
        private int _statusUpdateGeneration;

        /// <summary>
        /// Cached background probe results (app install / recall files).
        /// Avoids repeating the probes on every refresh.
        /// </summary>
        private bool _probeCopilotAppInstalled;
        /// <summary>
        /// These fields are written only after a probe finishes and its generation is still
        /// current.
        /// </summary>
        private bool _probeRecallFilesExist;
        private DateTime _probeCacheAt = DateTime.MinValue;
        private static readonly TimeSpan ProbeCacheLifetime = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Event handler for property changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callback to navigate to the Recall Terminator tab
        /// </summary>
        public static Action NavigateToRecallTerminatorTab { get; set; }

        /// <summary>
        /// Current status indicator (Green/Yellow/Red)
        /// </summary>
        private RecallTerminatorStatusIndicator _statusIndicator = RecallTerminatorStatusIndicator.Red;
        public RecallTerminatorStatusIndicator StatusIndicator
        {
            get => _statusIndicator;
            set
            {
                // PropertyChanged is raised only on an actual change, so repeated refreshes with
                // the same verdict stay silent.
                if (_statusIndicator != value)
                {
                    _statusIndicator = value;
                    OnPropertyChanged(nameof(StatusIndicator));
                }
            }
        }

        /// <summary>
        /// Initializes the control and wires the Loaded event
        /// </summary>
        public RecallTerminatorStatusControl()
        {
            InitializeComponent();
            Loaded += RecallTerminatorStatusControl_Loaded;
        }

        /// <summary>
        /// Refreshes the status with a fresh system probe when the control is loaded.
        /// </summary>
        private void RecallTerminatorStatusControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree, and each time
            // it forces a full rescan.
            UpdateStatus(true);
        }

        /// <summary>
        /// Updates the status indicators based on current system state.
        /// Setting checks run on the UI thread (fast, in-memory).
        /// System probes (app install, Recall files) run on a thread pool thread
        /// to keep the UI responsive.
        /// </summary>
        /// <param name="forceProbe">
        /// True to always re-scan for installed apps and Recall disk artifacts,
        /// even if cached results are still within the freshness window.
        /// </param>
        public async void UpdateStatus(bool forceProbe = false)
        {
            // Increment generation so any in-flight background task becomes stale.
            int generation = ++_statusUpdateGeneration;

            // ---------------------------------------------------------------
            // Fast path: in-memory policy checks (safe on UI thread)
            // Uses IsCopilotCategory to select the Copilot/AI settings.
            // ---------------------------------------------------------------
            int totalSettings = 0;
            int appliedSettings = 0;
            int autoBlockedSettings = 0;
            try
            {
                var settingCollection = Globals.SettingCollection;
                if (settingCollection != null)
                {
                    totalSettings = settingCollection.Count(p => p.IsCopilotCategory);
                    // Only Enabled == true counts as applied.
                    appliedSettings = settingCollection.Count(p => p.IsCopilotCategory && p.Enabled == true);

                    var blockedRecords = Globals.GlobalSettingsManager?.GlobalSettings?.BlockedSettings;
                    if (blockedRecords != null && blockedRecords.Count > 0)
                    {
                        string osBuild = SystemInfo.OSBuildText;
                        // Entries are looked up by setting ID together with the current OS build
                        // text. Settings without an ID or already enabled are skipped.
                        autoBlockedSettings = settingCollection.Count(p =>
                            p.IsCopilotCategory
                            && p.Enabled != true
                            && p.ID != null
                            && BlockedSettingsTracker.FindEntry(
                                blockedRecords, p.ID, osBuild) != null);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"{nameof(RecallTerminatorStatusControl)}: Error checking settings: {ex.Message}");
            }

            // ---------------------------------------------------------------
            // Determine whether cached probe results are still fresh enough
            // ---------------------------------------------------------------
            bool copilotAppInstalled = false;
            bool recallFilesExist = false;

            // DateTime.MinValue marks that no probe has completed yet. UtcNow keeps the age check
            // independent of local clock shifts.
            bool cacheIsFresh = _probeCacheAt != DateTime.MinValue
                && (DateTime.UtcNow - _probeCacheAt) < ProbeCacheLifetime;

            // A forced refresh ignores the cache but still writes fresh results into it.
            if (!forceProbe && cacheIsFresh)
            {
                // Use cached values — avoid repeating the system probes
                copilotAppInstalled = _probeCopilotAppInstalled;
                recallFilesExist = _probeRecallFilesExist;
            }
            else
            {
                // ---------------------------------------------------------------
                // Slow path: system probes for installed apps and Recall
                // files.  Offload to thread pool so the UI stays responsive.
                // ---------------------------------------------------------------
                try
                {
                    (bool appInstalled, bool recallFiles) probeResult = await Task.Run(() =>
                    {
                        // Both flags start false. If a probe throws, its flag is set true so its
                        // row reads as present rather than removed.
                        bool appInstalled = false;
                        bool recallFiles = false;

                        // Check if Copilot/Recall applications are installed
                        try
                        {
                            appInstalled = new AppBuster().IsCopilotAppInstalled;
                        }
                        catch (Exception ex)
                        {
                            Logging.Internals.Log?.Debug($"{nameof(RecallTerminatorStatusControl)}: Error checking applications: {ex.Message}");
                            appInstalled = true;
                        }

                        // Check if Recall data files/folders exist
                        // Prefer service result if service is available
                        // Fall back to local check only if service is unavailable
                        try
                        {
                            var safeErase = new SafeErase();

                            // Try service first if available
                            if (SafeEraseControl.IsServiceAvailableCallback?.Invoke() == true && SafeEraseControl.DetectRecallFoldersViaServiceCallback != null)
                            {
                                var json = SafeEraseControl.DetectRecallFoldersViaServiceCallback();
                                if (json != null)
                                {
                                    // Parse the service response JSON
                                    try
                                    {
                                        using var doc = JsonDocument.Parse(json);
                                        var root = doc.RootElement;

                                        var serviceFiles = new List<string>();
                                        var serviceFolders = new List<string>();
                                        long serviceTotalSize = 0;

                                        // Missing properties leave the lists empty and the size at
                                        // zero, and that result is still passed on as the service
                                        // result.
                                        if (root.TryGetProperty("Files", out var filesElement))
                                        {
                                            foreach (var file in filesElement.EnumerateArray())
                                            {
                                                var filePath = file.GetString();
                                                if (filePath != null)
                                                    serviceFiles.Add(filePath);
                                            }
                                        }

                                        if (root.TryGetProperty("Folders", out var foldersElement))
                                        {
                                            foreach (var folder in foldersElement.EnumerateArray())
                                            {
                                                var folderPath = folder.GetString();
                                                if (folderPath != null)
                                                    serviceFolders.Add(folderPath);
                                            }
                                        }

                                        if (root.TryGetProperty("TotalSize", out var totalSizeElement))
                                        {
                                            serviceTotalSize = totalSizeElement.GetInt64();
                                        }

                                        safeErase.InitFromServiceResult(serviceFiles, serviceFolders, serviceTotalSize);
                                    }
                                    catch (JsonException ex)
                                    {
                                        Logging.Internals.Log?.Debug($"{nameof(RecallTerminatorStatusControl)}: Service JSON parse failed, falling back to local detection: {ex.Message}");
                                        safeErase.Init();
                                    }
                                }
                                else
                                {
                                    // Service returned null, fall back to local detection
                                    safeErase.Init();
                                }
                            }
                            else
                            {
                                // Service not available, fall back to local detection
                                safeErase.Init();
                            }

                            recallFiles = safeErase.DoLocalFilesOrFoldersExist;
                        }
                        catch (Exception ex)
                        {
                            Logging.Internals.Log?.Debug($"{nameof(RecallTerminatorStatusControl)}: Error checking Recall files: {ex.Message}");
                            recallFiles = true;
                        }

                        return (appInstalled, recallFiles);
                    });

                    // If a newer UpdateStatus call started while we were running, discard stale results
                    if (generation != _statusUpdateGeneration)
                        return;

                    copilotAppInstalled = probeResult.appInstalled;
                    recallFilesExist = probeResult.recallFiles;

                    // Cache the results for subsequent refreshes
                    _probeCopilotAppInstalled = copilotAppInstalled;
                    _probeRecallFilesExist = recallFilesExist;
                    _probeCacheAt = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    // Returning here leaves every row, icon and the doughnut as the previous run
                    // left them. The cache is not touched.
                    Logging.Internals.Log?.Debug($"{nameof(RecallTerminatorStatusControl)}: Background status check failed: {ex.Message}");
                    return;
                }
            }

            // ---------------------------------------------------------------
            // Apply overall status (UI thread — ~instant)
            // ---------------------------------------------------------------
            try
            {
                // An empty or missing setting collection counts as fully applied. So does a throw
                // in the settings check, because the counts stay at zero and the settings row then
                // reads as disabled.
                bool isFullyApplied = totalSettings == 0 || appliedSettings == totalSettings;
                // Detect Windows auto-blocking: settings that are not applied but recorded
                // as blocked by Windows. When the combined count reaches totalSettings,
                // all Copilot protections are active.
                bool isFullyBlockedByWindows = !isFullyApplied && autoBlockedSettings > 0
                    && appliedSettings + autoBlockedSettings >= totalSettings;
                bool isAppApplied = !copilotAppInstalled;
                bool isDataApplied = !recallFilesExist;

                bool allReset = isFullyApplied || isFullyBlockedByWindows;
                bool allApplied = isAppApplied && isDataApplied;
                // This uses isFullyApplied, not allReset. Settings blocked by Windows still give
                // Red when the app is installed and the files exist.
                bool resetButNotApplied = !isFullyApplied && copilotAppInstalled && recallFilesExist;

                if (allReset && allApplied)
                    StatusIndicator = RecallTerminatorStatusIndicator.Green;
                else if (resetButNotApplied)
                    StatusIndicator = RecallTerminatorStatusIndicator.Red;
                else
                    StatusIndicator = RecallTerminatorStatusIndicator.Yellow;

                // The overall text and the button visibility follow the same Green condition, so
                // the button is hidden exactly when the verdict is OK.
                OverallStatusText.Text = allReset && allApplied
                    ? Properties.Resources.RecallTerminatorStatus_OK
                    : Properties.Resources.RecallTerminatorStatus_ActionRequired;

                // Update individual status row texts and icon controls
                AISettingsText.Text = isFullyApplied
                    ? Properties.Resources.AIProtection_SystemAI_Disabled
                    : isFullyBlockedByWindows
                        ? Properties.Resources.AIProtection_SystemAI_BlockedByWindows
                        : Properties.Resources.AIProtection_SystemAI_NotDisabled;
                AIAppsText.Text = isAppApplied
                    ? Properties.Resources.AIProtection_AppAIAccess_Removed
                    : Properties.Resources.AIProtection_AppAIAccess_NotRemoved;
                RecallFilesText.Text = isDataApplied
                    ? Properties.Resources.AIProtection_RecallFiles_Removed
                    : Properties.Resources.AIProtection_RecallFiles_NotRemoved;

                // These null checks guard the named elements. The text blocks above are used
                // without them.
                if (AISettingsIconControl != null)
                {
                    AISettingsIconControl.Status = isFullyApplied
                        ? MelsaRa.Shared.Lib.UI.Controls.CheckStatusEnum.Checked
                        : isFullyBlockedByWindows
                            ? MelsaRa.Shared.Lib.UI.Controls.CheckStatusEnum.Informative
                            : MelsaRa.Shared.Lib.UI.Controls.CheckStatusEnum.NotChecked;
                }
                if (AIAppsStatusIconControl != null)
                    AIAppsStatusIconControl.Status = isAppApplied
                        ? MelsaRa.Shared.Lib.UI.Controls.CheckStatusEnum.Checked
                        : MelsaRa.Shared.Lib.UI.Controls.CheckStatusEnum.NotChecked;
                if (RecallFilesStatusIconControl != null)
                    RecallFilesStatusIconControl.Status = isDataApplied
                        ? MelsaRa.Shared.Lib.UI.Controls.CheckStatusEnum.Checked
                        : MelsaRa.Shared.Lib.UI.Controls.CheckStatusEnum.NotChecked;

                // AI Protection items: setting counts as a separate score, each counted once.
                int totalItems = totalSettings + 2 + 3; // setting + apps + files
                // Apps weigh 2 points and Recall data 3, on top of one point per Copilot setting,
                // so totalItems is always totalSettings + 5. For example, 10 settings with 7
                // applied and 1 blocked by Windows, app removed and files still present gives 7 +
                // 1 + 2 + 0 = 10 of 15, or about 66.7%.
                int appliedItems = appliedSettings + autoBlockedSettings + (isAppApplied ? 2 : 0) + (isDataApplied ? 3 : 0);
                double compliancePercentage = totalItems > 0 ? (appliedItems / (double)totalItems) * 100 : 100;
                ComplianceDoughnut.Percentage = compliancePercentage;

                // TryFindResource returns null when a key is absent, and the ?? below relies on
                // that.
                var greenBrush = TryFindResource("StatusRecommendedBrush") as System.Windows.Media.Brush;
                var redBrush = TryFindResource("StatusCriticalBrush") as System.Windows.Media.Brush;
                // There is no yellow brush, so any state other than all-green gets the critical
                // brush. If the resources cannot be found, the current foreground is kept.
                ComplianceDoughnut.Foreground = (allReset && allApplied ? greenBrush : redBrush) ?? ComplianceDoughnut.Foreground;

                // Hide the "Go to AI Protection" button when everything is already applied
                OpenAISettingsButton.Visibility = allReset && allApplied ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"{nameof(RecallTerminatorStatusControl)}: Error updating status: {ex.Message}");
                // The error path resets texts, indicator and percentage, but leaves the icons, the
                // doughnut colour and the button visibility unchanged.
                StatusIndicator = RecallTerminatorStatusIndicator.Red;
                OverallStatusText.Text = Properties.Resources.RecallTerminatorStatus_Error;
                AISettingsText.Text = "-";
                AIAppsText.Text = "-";
                RecallFilesText.Text = "-";
                ComplianceDoughnut.Percentage = 0;
            }
        }

        /// <summary>
        /// Opens the AI Protection settings
        /// </summary>
        private void OpenAISettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The callback is static and shared by every instance. When it is unset, the click
            // does nothing.
            try
            {
                // Use the static callback to navigate to the AI Protection tab
                NavigateToRecallTerminatorTab?.Invoke();
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"{nameof(RecallTerminatorStatusControl)}: Error navigating to AI settings tab: {ex.Message}");
            }
        }

        /// <summary>
        /// Raises the PropertyChanged event
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
