/*
 * Handles the main window's menus and the premium features: file import and export of settings,
 * the exit prompt, manual update checks, view options, product cards and profile management.
 * InitializePremiumIntegration builds the premium manager, the info and banner controls and a
 * 5-second timer, and CleanupPremiumIntegration undoes them. Each timer tick runs the
 * external-change check and then a monitor pass. That pass snapshots setting states on the UI
 * thread, reads the registry off it, then evaluates profile deviations and auto re-apply against
 * _monitorBaseline. The baseline is the shared state here: it is captured lazily, patched after
 * each user change and cleared by ResetMonitorBaseline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.Integration;
using MelsaRa.ShutUp10.Lib.Premium.Licensing;
using MelsaRa.ShutUp10.Lib.Premium.Logic.AutoReapply;
using MelsaRa.ShutUp10.Lib.Premium.UI.Controls;
using MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.WinApp.Licensing;
using MelsaRa.ShutUp10.WinApp.UI.Controls;
using MelsaRa.ShutUp10.WinApp.Premium;
using MelsaRa.Shared.Lib.Products;
using MelsaRa.Shared.Lib.Products.Catalog;
using MelsaRa.Shared.Lib.Products.Controls.ProductCards;
using MelsaRa.ShutUp10.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.ShutUp10.WinApp.UI.Dialogs;

namespace MelsaRa.ShutUp10.WinApp;

partial class MainWindow
{
    /// <summary>
    /// Without the service there is nothing to restart into yet, so the click is passed to the
    /// start-service handler. With the service running, the user is asked for a restart.
    /// </summary>
    private void Settings_AdminRightsRequired_Button_Click(object sender, RoutedEventArgs e)
    {
        if (!Globals.IsServiceAvailable)
        {
            Menu_File_StartService_Click(sender, e);
            return;
        }

        AskForRestart();
    }

    /// <summary>
    /// Re-checks whether the service is available. If it is, only the status bar is refreshed. If
    /// not, the unavailable dialog offers a restart, and the app restarts only when that dialog
    /// returns true. Otherwise the status bar is refreshed to show the current state.
    /// </summary>
    private async void Menu_File_StartService_Click(object sender, RoutedEventArgs e)
    {
        if (await GlobalServiceManager.RefreshServiceAvailabilityAsync())
        {
            await RefreshServiceStatusBarAsync();
        }
        else if (new ServiceUnavailableDialog().ShowDialog() == true)
        {
            ((App)Application.Current).RestartApp();
        }
        else
        {
            await RefreshServiceStatusBarAsync();
        }
    }

    private void Menu_File_ImportSettings_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Properties.Resources.OpenFile_Dialog_Title,
            FileName = string.Empty,
            DefaultExt = Properties.Resources.OpenFile_Dialog_DefaultExtension,
            Filter = Properties.Resources.OpenFile_Dialog_Filter,
            Multiselect = false
        };

        // The list is reloaded only when the user picked a file and the loader returned 0. A
        // cancelled dialog or any other return code leaves the display as it is.
        if (openFileDialog.ShowDialog() == true &&
            App.LoadRegSettingFile(openFileDialog.FileName) == 0
           )
        {
            RefreshSettings();
        }
    }

    /// <summary>
    /// Passed to SettingFile.Save as the text callback for each exported setting. It fills the
    /// explanation template with the localized text for the setting ID and for its category name.
    /// It returns null for an ID that the collection cannot find.
    /// </summary>
    private string? GetExplanation(string id)
    {
        var setting = Globals.SettingCollection.Find(id);

        if (setting is not null)
        {
            return string.Format(Properties.Resources.File_ExplanationTemplate,
                                 Properties.Settings
                                           .ResourceManager
                                           .GetString(setting.SettingID.ToString(),
                                                      CultureInfo.CurrentUICulture
                                                     ),
                                 Properties.Settings
                                           .ResourceManager
                                           .GetString(setting.Category.Name,
                                                      CultureInfo.CurrentUICulture)
                                        );
        }

        return null;
    }

    private void Menu_File_ExportSettings_Click(object sender, RoutedEventArgs e)
    {
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Properties.Resources.SaveFile_Dialog_Title,
            FileName = Properties.Resources.OpenFile_Dialog_DefaultFilename,
            DefaultExt = Properties.Resources.OpenFile_Dialog_DefaultExtension,
            Filter = Properties.Resources.OpenFile_Dialog_Filter
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            // Exports the registry settings of the whole collection. It reports success or error
            // with the chosen file name in the message, and there is no retry.
            var success = SettingFile.Save(Globals.SettingCollection.GetRegSettings(),
                                           saveFileDialog.FileName,
                                           Properties.Resources.File_Header,
                                           GetExplanation);

            if (success)
            {
                MessageBoxEx.Show(string.Format(Properties.Resources.Msg_SaveFile_Success, saveFileDialog.FileName),
                                  Properties.Resources.MainWindow_Title,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Information);
            }
            else
            {
                MessageBoxEx.Show(string.Format(Properties.Resources.Msg_SaveFile_Error, saveFileDialog.FileName),
                                  Properties.Resources.MainWindow_Title,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Returns true only when the window should really close. A Yes result minimizes to the tray
    /// and returns false. A No result marks the taskbar icon as exiting and returns true. Any other
    /// result, such as the cancel button or closing the box, returns false and leaves the window
    /// open.
    /// </summary>
    private bool CloseConfirmation()
    {
        var buttons = new MessageBoxEx.MessageBoxButtonOverride
        {
            Button2 = Lib.Premium.Properties.Resources.PremiumClose_MenuExit_Minimize,
            Button3 = Lib.Premium.Properties.Resources.PremiumClose_MenuExit_Exit,
            Button4 = Shared.Lib.UI.Properties.Resources.Button_Cancel,
            DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button2,
            CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button4
        };

        MessageBoxResult result = MessageBoxEx.Show(Lib.Premium.Properties.Resources.PremiumClose_MenuExit_Message,
                                                    Lib.Premium.Properties.Resources.PremiumClose_MenuExit_Title,
                                                    buttons,
                                                    MessageBoxImage.Question).Item1;

        if (result == MessageBoxResult.Yes)
        {
            PremiumGlobals.PremiumManager?.MinimizeToTrayFromClosing();
        }
        else
        if (result == MessageBoxResult.No)
        {
            // The flag is set before true is returned, so the close that follows is treated as a
            // real exit.
            PremiumGlobals.PremiumManager?.TaskbarIcon?.IsExiting = true;
            return true;
        }

        return false;
    }

    private void Menu_File_Exit_Click(object sender, RoutedEventArgs e)
    {
        // Close is called only after the prompt confirmed exiting. Minimize and cancel both keep
        // the window.
        if (CloseConfirmation())
        {
            Close();
        }
    }

    /// <summary>
    /// Without licensing there is no update check, so the click does nothing.
    /// </summary>
    private async void Menu_Help_CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_appLicensing is null)
        {
            return;
        }

        // Read before the check runs, so the message decision uses the suppression flag as it
        // stood when the user clicked.
        bool allUpdateNoticesSuppressed = _appLicensing.UpdateCheck.IgnoreAllUpdates;
        // The menu item stays disabled while the check is awaited, which stops a second parallel
        // check. The finally block turns it back on even if the check throws.
        Menu_Help_CheckUpdate.IsEnabled = false;

        AppLiveUpdate.ManualCheckResultEnum result;

        try
        {
            using (new WaitCursor())
            {
                result = await _appLicensing.DoManualUpdateCheckAsync();
            }
        }
        finally
        {
            Menu_Help_CheckUpdate.IsEnabled = true;
        }

        switch (result)
        {
            case AppLiveUpdate.ManualCheckResultEnum.UpdateAvailable:
                // Update-available message mustn't be suppressed ('Don't notify' or 'Ignore this version'),
                // as it's a consequence of a request of the user
                if (allUpdateNoticesSuppressed)
                {
                    // Shown only when all notices are suppressed. When they are not suppressed,
                    // this handler itself shows nothing for an available update. A missing version
                    // number formats as an empty string.
                    MessageBoxEx.Show(string.Format(Properties.Resources.UpdateCheck_Manual_UpdateAvailable,
                                                    _appLicensing.UpdateCheck.NewVersionAvailable?.ToString() ?? string.Empty),
                                      Properties.Resources.MainWindow_Title,
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Information);
                }
                break;

            case AppLiveUpdate.ManualCheckResultEnum.UpToDate:
                MessageBoxEx.Show(Properties.Resources.UpdateCheck_Manual_UpToDate,
                                  Properties.Resources.MainWindow_Title,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Information);
                break;

            case AppLiveUpdate.ManualCheckResultEnum.Failed:
                MessageBoxEx.Show(Properties.Resources.UpdateCheck_Manual_Failed,
                                  Properties.Resources.MainWindow_Title,
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Warning);
                break;

            // A throttled check has no fresh answer, so the result is reported from the cached
            // state instead.
            case AppLiveUpdate.ManualCheckResultEnum.Throttled:
                ReportThrottledUpdateCheck();
                break;

            case AppLiveUpdate.ManualCheckResultEnum.NotSupported:
                break;
        }
    }

    /// <summary>
    /// An update that is known from the cache, and not the current product, is reported like a
    /// fresh find. Otherwise the time of the last attempt is shown. The text and icon depend on
    /// whether that attempt was answered: Information with the up-to-date text, or Warning with the
    /// failed text.
    /// </summary>
    private void ReportThrottledUpdateCheck()
    {
        if (_appLicensing is null)
        {
            return;
        }

        if (_appLicensing.UpdateCheck.IsUpdateAvailable &&
            !_appLicensing.UpdateCheck.IsProductCurrent
           )
        {
            MessageBoxEx.Show(string.Format(Properties.Resources.UpdateCheck_Manual_UpdateAvailable,
                                            _appLicensing.UpdateCheck.NewVersionAvailable?.ToString() ?? string.Empty),
                              Properties.Resources.MainWindow_Title,
                              MessageBoxButton.OK,
                              MessageBoxImage.Information);
        }
        else
        {
            bool cachedAnswerIsCurrent = _appLicensing.LastUpdateCheckAnswered;

            MessageBoxEx.Show(string.Format(cachedAnswerIsCurrent ? Properties.Resources.UpdateCheck_Manual_Throttled_UpToDate : Properties.Resources.UpdateCheck_Manual_Throttled_Failed,
                                            FormatLocalTime(_appLicensing.LastUpdateCheckAttemptUtc)),
                              Properties.Resources.MainWindow_Title,
                              MessageBoxButton.OK,
                              cachedAnswerIsCurrent ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }

    /// <remarks>
    ///     Empty for a date and time not recorded yet, formatted in the date and time format
    ///     of the user's culture
    /// </remarks>
    private static string FormatLocalTime(DateTime? utc)
    {
        // A null time gives an empty string. "g" is the short date plus short time pattern of the
        // current culture, applied after converting to local time.
        return utc?.ToLocalTime()
                   .ToString("g",
                             CultureInfo.CurrentCulture) ?? string.Empty;
    }

    private void Menu_Help_ChangeLog_Click(object sender, RoutedEventArgs e)
    {
        VisitChangeLog();
    }

    private void Menu_Help_WhyBigger_Click(object sender, RoutedEventArgs e)
    {
        new WhyBiggerDialog(4).ShowDialog();
    }

    private void Menu_View_GroupByCategories_Click(object sender, RoutedEventArgs args)
    {
        // Both scope grids follow the same menu check state, so grouping never differs between the
        // tabs.
        SettingsDataGridCurrentUser.IsGroupEnabled = Menu_View_GroupByCategories.IsChecked;
        SettingsDataGridLocalMachine.IsGroupEnabled = Menu_View_GroupByCategories.IsChecked;
    }

    private void Menu_View_HideUnaccessibleSettings_Click(object sender, RoutedEventArgs e)
    {
        // The option is stored and saved before RefreshSettings runs, so the refresh and later
        // sessions both see the new value.
        AppConfig.UserSettingsManager.UserSettings.HideSettings = Menu_View_HideUnaccessibleSettings.IsChecked;

        // Save the new configuration
        AppConfig.UserSettingsManager.Save();

        // Update the settings list display
        RefreshSettings();
    }

    private void Menu_View_HideBlockedByWindowsSettings_Click(object sender, RoutedEventArgs e)
    {
        // Same save-then-refresh order as the hide-inaccessible option, for settings blocked by
        // Windows.
        AppConfig.UserSettingsManager.UserSettings.HideBlockedByWindowsSettings = Menu_View_HideBlockedByWindowsSettings.IsChecked;

        // Save the new configuration
        AppConfig.UserSettingsManager.Save();

        // Update the settings list display
        RefreshSettings();
    }

    private void Menu_View_ShowID_Click(object sender, RoutedEventArgs e)
    {
        // Only save and refresh if value actually changed
        if (AppConfig.UserSettingsManager.UserSettings.ShowID != Menu_View_ShowID.IsChecked)
        {
            // Saved before the grids update, so the stored value and the display stay the same.
            AppConfig.UserSettingsManager.UserSettings.ShowID = Menu_View_ShowID.IsChecked;
            AppConfig.UserSettingsManager.Save();

            // Refresh only the text trigger, not the whole DataGrid
            SettingsDataGridCurrentUser.UpdateDescription();
            SettingsDataGridLocalMachine.UpdateDescription();
        }
    }

    private void Menu_Help_ExploreMoreProducts_Click(object sender, RoutedEventArgs e)
    {
        ShowProductCardsDialog(ProductCardsPresentation.Browse);
    }

    /// <summary>
    /// Order matters here. The manager must exist and be initialized before service status and
    /// deferred mode are shown. The info and banner controls must be created before the two refresh
    /// calls, because the banner refresh returns early and the info refresh skips its controls
    /// while they are null.
    /// </summary>
    private void InitializePremiumIntegration()
    {
        // Initialize premium host adapter
        _premiumHost = new PremiumHostAdapter(this);

        // Initialize premium integration manager
        PremiumGlobals.PremiumManager = new PremiumIntegrationManager(_premiumHost, Properties.Settings.ResourceManager);

        // Initialize runs before UpdateServiceStatus, so the status bar reflects the fully set-up
        // manager.
        PremiumGlobals.PremiumManager.Initialize();
        PremiumGlobals.PremiumManager.UpdateServiceStatus(StatusBarControl);
        UpdateDeferredModeUI();

        // Initialize enforcement info controls (parameterless, no resources to pass)
        _enforcementInfoCurrentUser = new EnforcementInfoControl();
        _enforcementInfoLocalMachine = new EnforcementInfoControl();
        EnforcementInfoCurrentUserHost.Content = _enforcementInfoCurrentUser;
        EnforcementInfoLocalMachineHost.Content = _enforcementInfoLocalMachine;

        // Initialize profile deviation banner controls (parameterless, no resources to pass)
        _profileDeviationCurrentUser = new ProfileDeviationInfoControl();
        _profileDeviationLocalMachine = new ProfileDeviationInfoControl();
        ProfileDeviationCurrentUserHost.Content = _profileDeviationCurrentUser;
        ProfileDeviationLocalMachineHost.Content = _profileDeviationLocalMachine;

        // Apply initial informational text / deviation banner visibility based on master toggle + service availability
        RefreshEnforcementInfo();
        RefreshProfileDeviationBanner();

        // Start periodic setting change monitor timer (every 5 seconds)
        _settingChangeMonitorTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // The tick handler is attached before Start, so no tick is missed. The same instance is
        // stopped in CleanupPremiumIntegration.
        _settingChangeMonitorTimer.Tick += SettingChangeMonitorTimer_Tick;
        _settingChangeMonitorTimer.Start();

        // Subscribe to user-driven setting change events to update the monitor baseline immediately
        Globals.OnUserSettingChangeCompleted = settingId =>
        {
            // The baseline is patched only when it already exists and the setting has a non-null
            // state. A user change is then the new expected value rather than something the
            // monitor would re-apply. While the baseline is null the callback does nothing, and
            // the next captured baseline includes the change anyway.
            if (!string.IsNullOrEmpty(settingId) && _monitorBaseline is not null)
            {
                var setting = Globals.SettingCollection?.ResolveById(settingId);
                if (setting is not null && setting.Enabled.HasValue)
                {
                    _monitorBaseline[settingId] = setting.Enabled;
                }
            }
        };

        // Initialize auto-reapply notification manager
        _notificationManager = new AutoReapplyNotificationManager();

        // Subscribe to notification activation events to navigate to reverted settings
        AutoReapplyNotificationManager.OnNotificationActivated = settingCodes =>
        {
            // Invoke on UI thread since toast notification callback arrives on an arbitrary thread
            Dispatcher.Invoke(() => NavigateToRevertedSettings(settingCodes));
        };
    }

    /// <summary>
    /// A window that is hidden or minimized is treated as not visible, and monitor passes are
    /// skipped for it.
    /// </summary>
    private bool IsWindowUserVisible => IsVisible && WindowState != WindowState.Minimized;

    /// <summary>
    /// async void, as required by the DispatcherTimer event signature.
    /// </summary>
    private async void SettingChangeMonitorTimer_Tick(object? sender, EventArgs e)
    {
        // External changes are detected first, then deviations and re-apply are evaluated
        // (fire-and-forget); the registry reads of both run on the background thread pool
        await MonitorSettingChangesAsync();
        // Not awaited, so a slow pass does not hold up the tick handler. Later ticks can still
        // start while an earlier pass is awaiting its registry reads.
        _ = RunSettingChangeMonitorPassAsync();
    }

    /// <summary>
    /// Returns at once when the window is not visible, the service is unavailable or there is no
    /// setting collection. Only settings whose MonitorChanges has a value are read.
    /// </summary>
    private async Task RunSettingChangeMonitorPassAsync()
    {
        if (!IsWindowUserVisible || !Globals.IsServiceAvailable || Globals.SettingCollection == null)
        {
            return;
        }

        // Snapshot the relevant fields on the UI thread - the parsed setting
        // objects must never be read from the thread pool
        var snapshots = Globals.SettingCollection.ToList()
                                                 .Where(s => s.MonitorChanges.HasValue)
                                                 .Select(s => (s.ID, s.MonitorChanges!.Value, s.Enabled))
                                                 .ToList();

        // Registry reads off the UI thread
        var currentValues = await UI.Support.SettingReader.ReadMonitorStatesAsync(snapshots);

        // Everything that touches settings, view models and controls after the background read
        // runs inside this UI-thread call.
        Dispatcher.Invoke(() =>
        {
            // Profile deviation detection is independent of auto-reapply and the
            // master enforcement toggle. The global off-switch for monitoring
            // setting changes overrules it as well.
            if ((Globals.GlobalSettingsManager.GlobalSettings.ProfileDeviationDetectionEnabled ?? Lib.Engine.Config.Settings.GlobalSettings.DefaultProfileDeviationDetectionEnabled) &&
                (Globals.GlobalSettingsManager.GlobalSettings.MonitorSettingsChangesEnabled ?? true))
            {
                PremiumGlobals.PremiumManager?.EvaluateProfileDeviations(SettingsScope.AllUsers,
                                                                         _monitorBaseline);
                RefreshProfileDeviationBanner();
            }

            // Auto re-apply is skipped while deferred mode is active
            bool reapplyEnabled = Globals.GlobalSettingsManager.GlobalSettings.ProfileEnforcementEnabled &&
                                  (Globals.GlobalSettingsManager.GlobalSettings.AutoReapplyEnabled ?? Lib.Engine.Config.Settings.GlobalSettings.DefaultAutoReapplyEnabled);

            // Example: enforcement on, auto re-apply unset with a default of true, and deferred
            // mode active gives reapplyEnabled true but reapplyRun false. No re-apply happens, and
            // no baseline is captured.
            bool reapplyRun = reapplyEnabled && !Globals.SettingCollection.IsDeferredMode;

            if (_monitorBaseline is not null && reapplyRun)
            {
                // Hands the fresh registry states to the settings before AutoReapply compares them
                // with the baseline. IDs that no longer resolve are skipped.
                foreach (var snapshot in currentValues)
                {
                    Globals.SettingCollection.ResolveById(snapshot.settingId)
                                            ?.UpdateCurrentMonitorState(snapshot.currentEnabled);
                }

                var revertedSettings = PremiumGlobals.PremiumManager?.ProfileManager?.AutoReapply(SettingsScope.AllUsers,
                                                                                                   _notificationManager,
                                                                                                   _monitorBaseline);

                // Indicators, the overview tab and the enforcement info are refreshed only when
                // something was actually reverted. A null or empty result leaves the UI unchanged.
                if (revertedSettings is not null && revertedSettings.Any())
                {
                    SettingViewModelsCurrentUser.RefreshIndicators();
                    SettingViewModelsLocalMachine.RefreshIndicators();
                    RefreshPremiumOverviewTab();
                    RefreshEnforcementInfo();
                }
            }
            // The baseline is captured only if none exists and re-apply ran on this pass. An
            // existing baseline is never replaced here, only patched by the user-change callback
            // or cleared by ResetMonitorBaseline.
            _monitorBaseline ??= reapplyRun ? GetCurrentMonitorBaseline() : null;
        });
    }

    /// <summary>
    /// The state of every setting that has one, as the app knows it; the monitor compares later
    /// registry reads against it.
    /// </summary>
    private Dictionary<string, bool?> GetCurrentMonitorBaseline()
    {
        // Settings with a null state are left out. IDs must be unique, because ToDictionary throws
        // on a repeated key.
        return Globals.SettingCollection
                      .Where(s => s.Enabled.HasValue)
                      .ToDictionary(s => s.ID, s => s.Enabled);
    }

    internal void ResetMonitorBaseline()
    {
        // Makes the next pass in which re-apply runs take a fresh baseline. Until then, re-apply
        // is skipped and user-change patches do nothing.
        _monitorBaseline = null;
    }

    internal void NotifySettingsChanged(IReadOnlyList<string> changedSettingIds)
    {
        _notificationManager?.NotifySettingsChanged(changedSettingIds);
    }

    internal void RefreshProfileDeviationBanner()
    {
        if (_profileDeviationCurrentUser is null || _profileDeviationLocalMachine is null)
        {
            return;
        }

        // Reports 0 deviations when there is no premium manager, and the controls decide their own
        // visibility from the count.
        var deviationCount = PremiumGlobals.PremiumManager?.GetProfileDeviations().Count ?? 0;

        _profileDeviationCurrentUser.Update(deviationCount);
        _profileDeviationLocalMachine.Update(deviationCount);

        // The host ContentControls follow the visibility of the controls themselves
        ProfileDeviationCurrentUserHost.Visibility = _profileDeviationCurrentUser.Visibility;
        ProfileDeviationLocalMachineHost.Visibility = _profileDeviationLocalMachine.Visibility;
    }

    public void RefreshPremiumOverviewTab()
    {
        PremiumGlobals.PremiumManager?.RefreshPremiumOverviewTab();
    }

    internal void RefreshEnforcementInfo()
    {
        // Each missing link in the chain counts as disabled. The info is shown only with
        // enforcement on, the service connected and deferred mode off. Any one of these failing
        // collapses both hosts.
        bool masterEnabled = Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled ?? false;
        bool serviceConnected = Globals.IsServiceAvailable;
        bool deferredMode = Globals.SettingCollection?.IsDeferredMode ?? false;
        var visibility = masterEnabled && serviceConnected && !deferredMode ? Visibility.Visible : Visibility.Collapsed;

        EnforcementInfoCurrentUserHost.Visibility = visibility;
        EnforcementInfoLocalMachineHost.Visibility = visibility;

        // Refresh individual controls if they're already created
        _enforcementInfoCurrentUser?.Refresh();
        // The null checks let this run before InitializePremiumIntegration has created the
        // controls. Only the host visibility is set in that case.
        _enforcementInfoLocalMachine?.Refresh();
    }

    /// <summary>
    /// Called on the UI thread from the toast callback. The window is shown first, so activating
    /// the notification brings the app up even when no codes came with it.
    /// </summary>
    internal void NavigateToRevertedSettings(string settingCodes)
    {
        try
        {
            // Activate the application window
            ShowWindow(show: true);

            if (string.IsNullOrWhiteSpace(settingCodes))
            {
                return;
            }

            // Codes are separated by ';', and empty entries are dropped. Example: "a;;b;" becomes
            // ["a", "b"].
            var settingIds = new List<string>(settingCodes.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            NavigateToSettingsDifferences(settingIds);
        }
        catch (Exception ex)
        {
            // Any failure while navigating is only logged at debug level, so a bad notification
            // cannot break the window.
            Internals.Log?.Debug($"Error navigating to reverted settings: {ex.Message}");
        }
    }

    /// <summary>
    ///     Navigates the UI into the difference view, i.e. the lists are filtered to
    ///     the given setting ids
    /// </summary>
    internal void NavigateToSettingsDifferences(List<string> settingIds)
    {
        // A null or empty list leaves the search, filter and tab untouched.
        try
        {
            if (settingIds == null || settingIds.Count == 0)
            {
                return;
            }

            // The search is cleared before the difference filter is set, so the two filters are
            // never combined.
            ResetSearchForDifferenceView();

            // Set the difference view filter
            SettingsDataGridControl.DifferenceViewSettingIds = new HashSet<string>(settingIds);

            bool foundInUser = SettingViewModelsCurrentUser.Any(s =>
                s.ID != null && settingIds.Contains(s.ID));
            bool foundInMachine = SettingViewModelsLocalMachine.Any(s =>
                s.ID != null && settingIds.Contains(s.ID));

            // The current-user tab wins when IDs occur in both scopes. The local-machine tab is
            // chosen only when no ID matched a current-user setting. With no match in either
            // scope, the tab stays as it is.
            if (foundInUser && !TabItem_CurrentUser.IsSelected)
            {
                TabItem_CurrentUser.IsSelected = true;
            }
            else if (!foundInUser && foundInMachine && !TabItem_LocalMachine.IsSelected)
            {
                TabItem_LocalMachine.IsSelected = true;
            }

            // Apply the difference view filter
            Update_Scope();
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug($"Error navigating to settings differences: {ex.Message}");
        }
    }

    private void ResetSearchForDifferenceView()
    {
        // Returns early when both search boxes are already empty, which avoids resetting the
        // status bar and re-filtering the grids for nothing.
        if (string.IsNullOrEmpty(Filter) && string.IsNullOrEmpty(FilterControlOverview.FilterText))
        {
            return;
        }

        // The difference view resets the search
        Filter = string.Empty;
        FilterControlOverview.FilterText = string.Empty;
        FilterControlOverview.InformationalText = string.Empty;

        // Clears the filter status and re-filters both grids with the now empty filter. Only
        // changing the text would leave the grids filtered.
        StatusBarControl.SetFilterStatus(null);
        SettingsDataGridCurrentUser.SetFilter(Filter);
        SettingsDataGridLocalMachine.SetFilter(Filter);
    }

    private void CleanupPremiumIntegration()
    {
        // The timer is stopped and dropped, and both static callbacks are cleared. This stops
        // later ticks, setting changes or toast activations from reaching this window after
        // cleanup.
        _settingChangeMonitorTimer?.Stop();
        _settingChangeMonitorTimer = null;
        Globals.OnUserSettingChangeCompleted = null;
        AutoReapplyNotificationManager.OnNotificationActivated = null;

        PremiumGlobals.PremiumManager?.Cleanup();
    }

    private void ShowProductCardsDialog(ProductCardsPresentation presentation)
    {
        // Only the first-visit presentation marks the dialog as shown. Browsing from the Help menu
        // leaves that flag alone.
        bool firstVisit = presentation == ProductCardsPresentation.FirstVisit;

        if (firstVisit)
        {
            _showProductCardsDialogAlreadyShown = true;
        }

        // The dialog gets the current newsletter state and a callback that stores a new
        // subscription. Its cards come from the six catalog entries listed.
        var dialog = new ProductCardsDialog(new ProductCardsControl.ProductCardsData("PELREMEX".ToLowerInvariant())
        {
            Presentation = presentation,
            Title = firstVisit ? Shared.Lib.Products.Properties.Resources.ProductCards_Title : Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Title,
            Text = firstVisit ? Shared.Lib.Products.Properties.Resources.ProductCards_Description : Shared.Lib.Products.Properties.Resources.ProductCards_Browse_Description,
            AppEntry = ProductCatalog.ShutUp10,
            IsNewsletterSubscribed = AppConfig.UserSettingsManager.UserSettings.NewsletterSubscribed,
            OnNewsletterSubscribed = OnNewsletterSubscribed,
            Cards = ProductCardCatalog.Cards(ProductCatalog.AppBuster,
                                             ProductCatalog.DiskImage,
                                             ProductCatalog.Defrag,
                                             ProductCatalog.SafeErase,
                                             ProductCatalog.DiskRecovery,
                                             ProductCatalog.Syspectr)
        });

        var result = dialog.ShowDialog();

        // The do-not-show choice is saved only when the dialog returned true, offered the option,
        // and the choice differs from the stored value. Cancelling keeps the old setting.
        if (result == true &&
            dialog.DoNotShowAgainOffered &&
            AppConfig.UserSettingsManager.UserSettings.DoNotShowProductCards != dialog.DoNotShowAgain
           )
        {
            AppConfig.UserSettingsManager.UserSettings.DoNotShowProductCards = dialog.DoNotShowAgain;
            AppConfig.UserSettingsManager.Save();
        }
    }

    private void OnNewsletterSubscribed()
    {
        // Stored and saved at once, so the next product cards dialog gets IsNewsletterSubscribed
        // as true.
        AppConfig.UserSettingsManager.UserSettings.NewsletterSubscribed = true;
        AppConfig.UserSettingsManager.Save();
    }

    private void Menu_Profiles_ManageProfiles_Click(object sender, RoutedEventArgs e)
    {
        // Without a custom profile manager or a setting collection the dialog cannot be built, so
        // the click is ignored.
        if (PremiumGlobals.CustomProfileManager is null || Globals.SettingCollection is null)
        {
            return;
        }

        var dialog = new ManageProfilesDialog(PremiumGlobals.CustomProfileManager, Globals.SettingCollection)
        {
            Owner = this
        };

        // The settings list and overview tab are refreshed after the modal dialog closes, whatever
        // it returned, so profile edits show at once.
        dialog.ShowDialog();
        RefreshSettings();
        RefreshPremiumOverviewTab();
    }

    private void Menu_Profiles_GlobalConfig_Click(object sender, RoutedEventArgs e)
    {
        // Opens the same global settings dialog as the File menu entry.
        Menu_File_Settings_Click(sender, e);
    }
}
