/*
 * Handles the main window's lifecycle, licensing hooks, start-up change detection and batch
 * actions. On closing, it saves the window placement and a snapshot of the registry settings.
 * Depending on tray state, user settings and start mode, it then turns the close into a
 * minimize-to-tray, asks for confirmation, or tears down premium integration and licensing. At
 * start-up, CheckChangesComparedToLastStart compares current settings with the saved recent
 * snapshot and re-applies enforced settings, while ShowDialogsAfterStart runs once to start
 * background license checks. Batch actions share _isBatchOperationRunning and
 * _batchCancellationTokenSource with Window_Closing, which can cancel a running batch.
 */
namespace MelsaRa.ShutUp10.WinApp
{
    using MelsaRa.License.ClientLib;
    using static MelsaRa.License.LiveUpdateLib.Logic.LiveUpdate;
    using MelsaRa.License.RegWizardLib.Logic;
    using MelsaRa.License.SharedLib;
    using MelsaRa.License.SharedLib.Data;
    using MelsaRa.Shared.Lib.Base.Config;
    using static MelsaRa.Shared.Lib.Base.Logging.Internals;
    using MelsaRa.Shared.Lib.Base.Security;
    using MelsaRa.Shared.Lib.Base.Settings;
    using MelsaRa.Shared.Lib.UI.Dialogs;
    using MelsaRa.Shared.Lib.UI.Support;
    using MelsaRa.ShutUp10.Lib.Engine;
    using MelsaRa.ShutUp10.Lib.Engine.Config;
    using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
    using MelsaRa.ShutUp10.Lib.Engine.Configuration;
    using MelsaRa.ShutUp10.Lib.Engine.Logic;
    using MelsaRa.ShutUp10.Lib.Premium.Config;
    using MelsaRa.ShutUp10.Lib.Premium.Integration;
    using MelsaRa.ShutUp10.Lib.Premium.Licensing;
    using MelsaRa.ShutUp10.WinApp.Licensing;
    using MelsaRa.ShutUp10.WinApp.UI.Dialogs;
    using MelsaRa.ShutUp10.WinApp.ViewModel;
    using MelsaRa.ShutUp10.WinApp.WinSys;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Interop;
    using Application = System.Windows.Application;
    using ContextMenu = System.Windows.Controls.ContextMenu;
    using MenuItem = System.Windows.Controls.MenuItem;
    using MessageBox = System.Windows.MessageBox;

    /// <summary>
    ///     Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // ─── Window event handlers ─────────────────────────────────────────────

        /// <summary>
        ///     Speichert die Fensterposition und den zuletzt bekannten Zustand der Einstellungen
        ///     im UserSettingsManager.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The placement string is read once, before any branch, so the silent path and the
            // normal path save the same value.
            var windowPosition = MainWindowEx.GetPlacement(this);

            // Silent close skips confirmation, the batch check and ExitLicensing, so it neither
            // disposes the background scheduler nor starts the post-exit live-update check.
            if (_isSilentClose)
            {
                // SilentStartup (hidden to tray): UI was never shown, but we still persist
                // state that was already in Global collections from prior edits.
                if (windowPosition != null && !string.IsNullOrEmpty(windowPosition))
                {
                    AppConfig.UserSettingsManager.UserSettings.WindowPosition = windowPosition;
                }

                // Saves the user settings first; the recent-state snapshot is written by its own
                // save call afterwards.
                AppConfig.UserSettingsManager.Save();

                // The snapshot is rewritten only when a setting changed this session or none is
                // stored yet; otherwise the previous one is kept for the next start's comparison.
                if (Globals.SettingCollection.AtLeastOneChangeOccured ||
                    !AppConfig.UserSettingsManager.HasRecentState)
                {
                    AppConfig.UserSettingsManager.SetAndSaveRecentState(Globals.SettingCollection.GetRegSettings(true));
                }

                CleanupPremiumIntegration();
                return;
            }

            if (_isBatchOperationRunning)
            {
                // Choosing No keeps the window open and lets the batch continue; choosing Yes
                // cancels the batch token and lets closing go on without waiting for the batch.
                if (MessageBoxEx.Show(Properties.Resources.Application_Msg_BatchRunning_Close, Properties.Resources.MainWindow_Title, MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, true) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }

                // The token was handed to SetEnabled inside Task.Run, which is where the
                // cancellation is observed.
                _batchCancellationTokenSource?.Cancel();
            }

            // Check after user has decided otherwise ShowRegWizardOnCloseOrMinimize() will show
            if (!e.Cancel && PremiumGlobals.PremiumManager?.TaskbarIcon?.IsExiting == false)
            {
                // The lifted comparison with false is true only when the premium manager and its
                // taskbar icon both exist and the icon is not exiting; a null manager or icon
                // skips this whole block.
                _appLicensing?.ShowRegWizardOnCloseOrMinimize();
                // With CloseOnExit off, the close becomes a minimize to tray, and nothing is saved
                // on this path.
                if (!AppConfig.UserSettingsManager.UserSettings.CloseOnExit)
                {
                    e.Cancel = true;
                    PremiumGlobals.PremiumManager?.MinimizeToTrayFromClosing();
                    return;
                }

                // If the user declines the confirmation, the window stays open and nothing is
                // saved.
                if (!CloseConfirmation())
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Normal close path: the placement and snapshot are saved the same way as in the
            // silent branch above.
            if (windowPosition != null && !string.IsNullOrEmpty(windowPosition))
            {
                AppConfig.UserSettingsManager.UserSettings.WindowPosition = windowPosition;
            }

            AppConfig.UserSettingsManager.Save();

            if (Globals.SettingCollection.AtLeastOneChangeOccured ||
                !AppConfig.UserSettingsManager.HasRecentState)
            {
                AppConfig.UserSettingsManager.SetAndSaveRecentState(Globals.SettingCollection.GetRegSettings(true));
            }

            // With the Silent start parameter, state is saved but the registration wizard, premium
            // cleanup and ExitLicensing are all skipped.
            if (AppConfig.StartParameters.Silent)
            {
                return;
            }

            _appLicensing?.ShowRegWizardOnCloseOrMinimize();
            CleanupPremiumIntegration();
            // Runs last, so any post-exit update check starts only after settings and snapshots
            // are written.
            ExitLicensing();
        }

        // ─── OnActivated / ShowWindow ──────────────────────────────────────────

        private void CollectionViewSource_CurrentUser_Filter(object sender, FilterEventArgs e)
        {
            // Items that are not SettingViewModel keep the WPF default of Accepted = true; a
            // setting flagged for both scopes shows in both views.
            if (e.Item is SettingViewModel setting)
            {
                e.Accepted = setting.IsForCurrentUser;
            }
        }

        private void CollectionViewSource_LocalMachine_Filter(object sender, FilterEventArgs e)
        {
            if (e.Item is SettingViewModel setting)
            {
                e.Accepted = setting.IsForLocalMachine;
            }
        }

        /// <summary>
        /// Re-shows a window that is activated while hidden, and refreshes the service status bar
        /// on every activation without awaiting it.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            if (!IsVisible)
            {
                ShowWindow(true);
            }

            RefreshServiceStatusBarAsync();
        }

        public void ShowWindow(bool show)
        {
            if (show)
            {
                // Hiding minimizes and removes the taskbar button in both cases; only the first
                // hide differs.
                this.RestoreToForeground();
            }
            else
            {
                ShowInTaskbar = false;
                WindowState = WindowState.Minimized;

                // On the very first hide the window has never been shown, so it is shown fully
                // transparent and not activated rather than hidden, leaving it minimized and
                // invisible.
                if (_firstShowWindowCall)
                {
                    // OnStart things
                    _firstShowWindowCall = false;

                    // Workaround, otherwise window will be shown if the first call of this function is "Hide"
                    ShowActivated = false;
                    Opacity = 0.0;
                    Show();
                }
                else
                {
                    // Later hide calls find the window already created and simply hide it.
                    Hide();
                }
            }
        }

        public void OpenAboutDialog()
        {
            // AboutDialog is non-null only while the modal dialog is open, so a second request
            // activates that dialog instead of opening another.
            if (AboutDialog == null)
            {
                // Without _appLicensing, the revoke and update callbacks are null and validity
                // maps to NoLicense; the update providers are lambdas, so they read
                // CurrentUpdateCheck each time the dialog asks.
                AboutDialog.Parameters parameters = new(SharedGlobals.ProductNameLong, Product.VersionString)
                {
                    RevokeLicenseCallback = _appLicensing == null ? null : _appLicensing.RevokeLicense,
                    LicenseValidity = MapLicenseValidity(_appLicensing?.GetLicenseValidity ??
                                                         OOLicenseResult.LicenseValidityEnum.NoLicense),
                    LicenseEndTimeLocal = _appLicensing?.GetLicenseEndTimeUtc?.ToLocalTime(),
                    LicenseSerialNoWithDashes = _appLicensing?.GetSerialNoWithDashes,
                    DoUpdateCheckCallback = _appLicensing == null ? null : _ => OfferKnownUpdate(),
                    OpenHomePageCallback = SharedGlobals.OpenHomePage,
                    ApplicationIcon = SharedGlobals.ApplicationIcon,
                    HelpID = 101,
                    AppUpdateAvailableProvider = () => CurrentUpdateCheck?.IsUpdateAvailable == true &&
                                                       !(CurrentUpdateCheck?.IsProductCurrent ?? false),
                    NewVersionAvailableProvider = () => CurrentUpdateCheck?.NewVersionAvailable,
                    UpdateStatusProvider = GetUpdateStatusForAbout,
                    GetSupportTextCallback = GetSupportText,
                    AppStatus = GetAppStatus(),
                    InstallPath = SharedConfig.InstallPath,
                };

                AboutDialog = new AboutDialog(parameters);
                // ShowDialog blocks until the dialog closes; only then is the wizard request read
                // and the property cleared.
                AboutDialog.ShowDialog();

                if (AboutDialog.ShowRegWizard)
                {
                    _appLicensing?.ShowRegWizardForced();
                }

                AboutDialog = null;
            }
            else
            {
                AboutDialog.Activate();
            }
        }

        /// <summary>
        /// Falls back to the UpdateCheck stored in global settings when there is no licensing
        /// object or it has no UpdateCheck.
        /// </summary>
        private UpdateCheck? CurrentUpdateCheck => _appLicensing?.UpdateCheck ??
                                                    Globals.GlobalSettingsManager.GlobalSettings.UpdateCheck;

        /// <summary>
        /// Resolves update status in order of precedence. A known available update wins; next,
        /// three outcomes of the last check map directly. Anything else falls back to the
        /// timestamp. Example: no update and outcome TLSErrorCatched gives ConnectionError; an
        /// unmapped outcome with a recorded check time gives UpToDate.
        /// </summary>
        private AboutDialog.Parameters.UpdateStatusEnum GetUpdateStatusForAbout()
        {
            UpdateCheck? check = CurrentUpdateCheck;
            if (check?.IsUpdateAvailable == true && !check.IsProductCurrent)
            {
                return AboutDialog.Parameters.UpdateStatusEnum.UpdateAvailable;
            }

            if (_appLicensing?.LastUpdateCheckOutcome is { } outcome)
            {
                switch (outcome)
                {
                    case CheckOutcomeEnum.NoUpdateFound:
                        return AboutDialog.Parameters.UpdateStatusEnum.UpToDate;
                    case CheckOutcomeEnum.TLSErrorCatched:
                        return AboutDialog.Parameters.UpdateStatusEnum.ConnectionError;
                    case CheckOutcomeEnum.NoCertificate:
                        return AboutDialog.Parameters.UpdateStatusEnum.CommunicationError;
                }
            }

            // A check that never ran leaves no timestamp, hence NotChecked.
            return check?.TimeStampLastCheck == null
                ? AboutDialog.Parameters.UpdateStatusEnum.NotChecked
                : AboutDialog.Parameters.UpdateStatusEnum.UpToDate;
        }

        /// <summary>
        /// Called from the About dialog's update callback. The wait cursor covers only the awaited
        /// offer, so it is restored before any message box.
        /// </summary>
        private async void OfferKnownUpdate()
        {
            if (_appLicensing == null)
            {
                return;
            }

            AppLiveUpdate.OfferUpdateResultEnum result;
            using (new WaitCursor())
            {
                result = await _appLicensing.OfferKnownUpdateAsync();
            }

            switch (result)
            {
                case AppLiveUpdate.OfferUpdateResultEnum.NoUpdateAfterAll:
                    MessageBoxEx.Show(Properties.Resources.UpdateCheck_Manual_UpToDate, Properties.Resources.MainWindow_Title, MessageBoxButton.OK,
                        MessageBoxImage.Information, false);
                    break;
                case AppLiveUpdate.OfferUpdateResultEnum.CouldNotOffer:
                    // When the known update cannot be offered, a fresh version check is started
                    // instead.
                    CheckForUpdatedVersion();
                    break;
                case AppLiveUpdate.OfferUpdateResultEnum.Offered:
                    break;
            }
        }

        // ─── Initialisation ────────────────────────────────────────────────────

        private void MainWindow_InitChanges()
        {
            // Hands ChangesControl the settings manager plus callbacks for updating the tab header
            // and the drift highlighting; must precede ShowChanges.
            ChangesControl.Init(AppConfig.UserSettingsManager, UpdateTabHeader, RefreshSettingDriftHighlighting);
        }

        /// <summary>
        /// Overwrites the two brush keys the UI uses with the chosen scheme's brushes, so switching
        /// schemes is just a second call with the other flag.
        /// </summary>
        private static void SetColorScheme(bool useBlueGrayScheme)
        {
            var greenBrushSource = useBlueGrayScheme
                ? Application.Current.Resources["CheckedBrush_BlueGrayScheme"]
                : Application.Current.Resources["CheckedBrush_GreenRedScheme"];

            var redBrushSource = useBlueGrayScheme
                ? Application.Current.Resources["UncheckedBrush_BlueGrayScheme"]
                : Application.Current.Resources["UncheckedBrush_GreenRedScheme"];

            Application.Current.Resources["CheckedGreenBrush"] = greenBrushSource;
            Application.Current.Resources["CheckedRedBrush"] = redBrushSource;
        }

        private void LoadColorScheme()
        {
            bool useBlueGrayScheme;

            // One-time migration: a Default scheme is resolved from the ini value and saved. Only
            // the blue-gray constant selects BlueGray; any other value gives GreenRed, and later
            // starts skip the ini read.
            if (AppConfig.UserSettingsManager.UserSettings.ColorScheme == UserSettings.ColorSchemeEnum.Default)
            {
                useBlueGrayScheme = ReadColorSchemeFromConfig() == REGISTRY_VALUE_COLORSCHEME_BLUEGRAY;
                AppConfig.UserSettingsManager.UserSettings.ColorScheme = useBlueGrayScheme ? UserSettings.ColorSchemeEnum.BlueGray : UserSettings.ColorSchemeEnum.GreenRed;
                AppConfig.UserSettingsManager.Save();
            }
            else
            {
                useBlueGrayScheme = AppConfig.UserSettingsManager.UserSettings.ColorScheme == UserSettings.ColorSchemeEnum.BlueGray;
            }

            SetColorScheme(useBlueGrayScheme);
        }

        private static string ReadColorSchemeFromConfig()
        {
            return IniFile.Read(INI_KEY, REGISTRY_VALUE_COLORSCHEME);
        }

        public static bool ReadHideSettingsFromConfig()
        {
            // A null preference is seeded once from the ini file: any value other than "0" means
            // settings are hidden. The result is saved so later calls read the stored flag.
            if (AppConfig.UserSettingsManager.UserSettings.HideSettings == null)
            {
                var hideSettings = IniFile.Read(INI_KEY, REGISTRY_VALUE_HIDESETTINGS) != "0";
                AppConfig.UserSettingsManager.UserSettings.HideSettings = hideSettings;
                AppConfig.UserSettingsManager.Save();
            }

            return AppConfig.UserSettingsManager.UserSettings.HideSettings.GetValueOrDefault();
        }

        // ─── Licensing ─────────────────────────────────────────────────────────

        private void InitLicensing()
        {
            // The trial bar control is null when no premium manager exists.
            _appLicensing = new AppLicensing(this, PremiumGlobals.PremiumManager?.TrialBarControl, RefreshLicense);
        }

        private void ExitLicensing()
        {
            // The scheduler is disposed before the session-ending check, so it stops even when no
            // update is started.
            _backgroundCheckScheduler?.Dispose();

            // Do not start the update installer when the session is ending (Windows shutdown/logoff).
            if (App.IsSessionEnding)
            {
                Log?.Debug("Session ending - not starting an update installation");
                return;
            }

            // The live-update check after exit is skipped in either of these two configuration
            // modes.
            if (!(SharedConfig.IsFortressMode || SharedConfig.IsBlueCon))
            {
                _appLicensing?.CheckForLiveUpdateAfterExit();
            }
        }

        public void RefreshLicense()
        {
        }

        // ─── Content ready ─────────────────────────────────────────────────────

        private void ShowDialogsAfterStart()
        {
            // The flag makes the post-start flow run at most once, however often this method is
            // called.
            if (_postStartFlowRan)
            {
                return;
            }

            _postStartFlowRan = true;

            if (_appLicensing != null)
            {
                // Licensing is initialised before the scheduler is created, and any existing
                // scheduler is disposed before it is replaced, so only one runs.
                _appLicensing.Init();
                _backgroundCheckScheduler?.Dispose();
                _backgroundCheckScheduler = new MelsaRa.ShutUp10.WinApp.Licensing.BackgroundCheckScheduler(
                    _appLicensing,
                    Dispatcher);
                _backgroundCheckScheduler.Start();
            }

            // The Windows Insider check runs whether or not licensing exists.
            EvaluateWindowsInsiderConflict(false);
        }

        private static AboutDialog.Parameters.LicenseValidityEnum MapLicenseValidity(OOLicenseResult.LicenseValidityEnum validity)
        {
            // Any value not listed falls back to NoLicense, so the dialog always gets a defined
            // state.
            return validity switch
            {
                OOLicenseResult.LicenseValidityEnum.NoLicense => AboutDialog.Parameters.LicenseValidityEnum.NoLicense,
                OOLicenseResult.LicenseValidityEnum.LicenseOk => AboutDialog.Parameters.LicenseValidityEnum.LicenseOk,
                OOLicenseResult.LicenseValidityEnum.LicenseAboutExpiring => AboutDialog.Parameters.LicenseValidityEnum.LicenseAboutExpiring,
                OOLicenseResult.LicenseValidityEnum.LicenseExpired => AboutDialog.Parameters.LicenseValidityEnum.LicenseExpired,
                _ => AboutDialog.Parameters.LicenseValidityEnum.NoLicense
            };
        }

        // ─── Changes on startup ────────────────────────────────────────────────

        private void CheckChangesComparedToLastStart()
        {
            MainWindow_InitChanges();

            // The initial state is captured only once, on the first start that finds none stored.
            if (!AppConfig.UserSettingsManager.HasInitialState)
            {
                AppConfig.UserSettingsManager.SetAndSaveInitialState(Globals.SettingCollection.GetRegSettings(false));
            }

            var recentState = AppConfig.UserSettingsManager.GetRecentState();
            // With no recent snapshot, one is taken from the current values, so a first start
            // compares settings against a snapshot just taken from them.
            if (recentState == null || recentState.Count <= 0)
            {
                AppConfig.UserSettingsManager.SetAndSaveRecentState(Globals.SettingCollection.GetRegSettings(false));
                recentState = AppConfig.UserSettingsManager.GetRecentState();
            }

            var enforced = 0;
            var diff = 0;

            // Enforced settings are applied before the diff, so the diff sees values after
            // enforcement.
            var enforcedSettings = AppConfig.UserSettingsManager.GetEnforcedSettings();
            if (enforcedSettings.Count > 0)
            {
                enforced = Globals.SettingCollection.EnforceSettings(enforcedSettings);
            }

            // The null-conditional makes a null snapshot count as empty, leaving diff at 0.
            if (recentState?.Count > 0)
            {
                diff = Globals.SettingCollection.DiffRegSettings(recentState);
            }

            var settingsVisibilityChanged = false;
            var settingsVisibility = AppConfig.UserSettingsManager.GetSettingVisibility();
            if (settingsVisibility.Count > 0)
            {
                if (Globals.SettingCollection.ShowSettings(settingsVisibility) > 0)
                {
                    settingsVisibilityChanged = true;
                }
            }

            // The list is refreshed only when something changed; for example, diff 0, enforced 2
            // and no visibility change still refreshes.
            if (settingsVisibilityChanged || diff > 0 || enforced > 0)
            {
                RefreshSettings();
            }

            // The banner shows the settings changed since the last start and those enforced again.
            ChangesControl.ShowChanges(diff, enforced);
        }

        // ─── Batch operations ──────────────────────────────────────────────────

        private void SetBatchLock(bool locked)
        {
            // Unlocking flushes the undo recorder before the flag is cleared. Window_Closing and
            // the batch click handlers read this flag as their guard.
            if (!locked)
            {
                UndoRecorder.Flush();
            }

            _isBatchOperationRunning = locked;

            Menu_Actions_ApplyRecommendedSettings.IsEnabled = !locked;
            Menu_Actions_ApplyRecommendedAndLimitedSettings.IsEnabled = !locked;
            Menu_Actions_ApplyAllSettings.IsEnabled = !locked;
            Menu_Actions_ResetAllSettings.IsEnabled = !locked;
            Menu_File_ImportSettings.IsEnabled = !locked;
            Menu_File_ExportSettings.IsEnabled = !locked;
        }

        private IProgress<BatchProgressUpdate> CreateBatchProgress(string operationLabel)
        {
            // Progress<T> captures the synchronization context of the thread it is created on.
            // Because this runs on the UI thread, reports from the Task.Run worker reach the
            // status bar on the UI thread.
            return new Progress<BatchProgressUpdate>(update =>
                StatusBarControl.SetBatchProgress(update.Current, update.Total, operationLabel));
        }

        // ─── Menu ──────────────────────────────────────────────────────────────

        private void Init_Menu()
        {
            Menu_View_ShowID.IsChecked = AppConfig.UserSettingsManager.UserSettings.ShowID;
        }

        // ─── Menu Event Handlers ───────────────────────────────────────────────

        private void Menu_File_Settings_Click(object sender, RoutedEventArgs e)
        {
            SettingsDialog? sd = new();
            var colorSchemeBefore = AppConfig.UserSettingsManager.UserSettings.ColorScheme;

            // After a confirmed dialog the settings are saved. An admin restart wins, then a
            // language restart; only if neither happens are view mode and colour scheme applied
            // live.
            if (sd.ShowDialog(this))
            {
                AppConfig.UserSettingsManager.Save();

                if (sd.RestartAsAdminRequested)
                {
                    ((App)Application.Current).RestartApp(true);
                    return;
                }

                // The language restart happens only if the user confirms it, and it keeps the
                // current administrator status.
                if (sd.LanguageChanged && MessageBoxEx.ShowLanguageChangeRestart(
                    AppConfig.UserSettingsManager.UserSettings.LanguageCulture, false) == MessageBoxResult.OK)
                {
                    UICulture.SetCurrentCulture(AppConfig.UserSettingsManager.UserSettings.Language, null, false);
                    ((App)Application.Current).RestartApp(UserRole.IsAdministrator);
                    return;
                }

                if (sd.AppViewModeChanged)
                {
                    ToggleResourceScheme();
                }

                // Comparing with the value read before the dialog avoids reapplying brushes when
                // the scheme did not change.
                if (colorSchemeBefore !=
                    AppConfig.UserSettingsManager.UserSettings
                        .ColorScheme)
                {
                    SetColorScheme(AppConfig.UserSettingsManager.UserSettings.ColorScheme == UserSettings.ColorSchemeEnum.BlueGray);
                }
            }
        }

        private void Menu_View_ServiceLog_Click(object sender, RoutedEventArgs e)
        {
            PremiumGlobals.PremiumManager?.OpenLogDialog();
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var visibleMenuItem = false;

            // Only MenuItem entries are checked, so separators or other items alone do not open
            // the menu.
            foreach (var menuItem in button.ContextMenu.Items)
            {
                if (menuItem is MenuItem { Visibility: Visibility.Visible })
                {
                    visibleMenuItem = true;
                    break;
                }
            }

            // Opens the context menu below the button; a click while it is already open does
            // nothing.
            if (visibleMenuItem && !button.ContextMenu.IsOpen)
            {
                button.ContextMenu.IsEnabled = true;
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        internal bool IsAnyMenuOpen()
        {
            return Menu_File.IsSubmenuOpen || Menu_Actions.IsSubmenuOpen || Menu_View.IsSubmenuOpen ||
                   Menu_Help.IsSubmenuOpen || Menu_Profiles.IsSubmenuOpen || Menu_Edit.IsSubmenuOpen;
        }

        private void FinishMassSettings(int? counter, int refusedByWindows = 0)
        {
            // Does nothing when there is no premium manager.
            PremiumGlobals.PremiumManager?.FinishMassSettings(counter, refusedByWindows);
        }

        /// <summary>
        /// A running batch makes repeated clicks no-ops, and declining the restore-point prompt
        /// aborts before anything is locked.
        /// </summary>
        private async void Menu_Actions_ApplyRecommendedSettings_Click(object sender, RoutedEventArgs e)
        {
            if (_isBatchOperationRunning)
            {
                return;
            }

            if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
            {
                return;
            }

            // The undo scope is disposed when the method ends, after SetBatchLock(false) has
            // already flushed the recorder.
            using var undoScope = UndoRecorder.BeginOperation(UndoSourceKind.Batch);

            SetBatchLock(true);
            _batchCancellationTokenSource = new CancellationTokenSource();
            // The local copy lets the finally block dispose exactly the instance this run created,
            // while Window_Closing cancels it through the field.
            CancellationTokenSource cts = _batchCancellationTokenSource;
            IProgress<BatchProgressUpdate> progress = CreateBatchProgress(Properties.Resources.StatusBar_BatchProgress_Applying);

            (int counter, int refusedByWindows) result;
            try
            {
                result = await Task.Run(() =>
                {
                    // SetEnabled runs off the UI thread. The refused count is read in the same
                    // task right after it, so it belongs to this batch.
                    int counter = Globals.SettingCollection.SetEnabled(
                        RecommendationType.Recommended, true, progress, cts.Token);
                    return (counter, Globals.LastBatchRefusedCount);
                });
            }
            finally
            {
                // Runs even if the task throws: the progress bar is cleared, the lock is released
                // and the token source is released. An exception then skips FinishMassSettings.
                StatusBarControl.SetBatchProgress(0, 0);
                SetBatchLock(false);
                cts.Dispose();
                _batchCancellationTokenSource = null;
            }

            FinishMassSettings(result.counter, result.refusedByWindows);

            // The reboot dialog is checked only after the summary has been reported.
            if (Globals.SettingCollection.HasNonPolicyRebootRequired)
            {
                RebootSystemDialog.ShowNonPolicyRebootDialogIfNeeded();
            }
        }
    }
}
