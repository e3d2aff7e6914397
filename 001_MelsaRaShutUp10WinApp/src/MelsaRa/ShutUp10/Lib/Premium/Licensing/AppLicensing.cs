/*
 * Checks the app's license at startup, shows a registration wizard when the license is invalid or
 * a trial, and reflects the result in the main window, its trial bar and the shared trial flags in
 * SharedConfig. Init takes one of two paths. In background mode it validates synchronously.
 * Otherwise it validates on a worker task and then moves to the UI dispatcher to show the wizard
 * or refresh the window, and then starts an update check. Every path ends in
 * UpdateLicenseInMainWindow. The session flag and the last-reminder time decide whether a later
 * reminder, close or minimize shows the wizard again. Update checks and queries are passed to an
 * AppLiveUpdate that shares the same license object.
 */
using System;
using System.Threading.Tasks;
using MelsaRa.ShutUp10.WinApp.Licensing;

namespace MelsaRa.ShutUp10.Lib.Premium.Licensing
{
    /// <summary>
    /// Holds one license object for its whole lifetime, so each validation updates the state that
    /// later calls read.
    /// </summary>
    internal class AppLicensing
    {
        /// <summary>
        /// A trial with this many days left or fewer counts as near expiry. With 10 days left the
        /// wizard opens, since 10 &lt;= 10, and with 11 days left it does not.
        /// </summary>
        private const int TrialExpiryWarningDays = 10;
        /// <summary>
        /// Minimum gap between background reminders. The gap is measured against the in-memory time
        /// of the last reminder, so it resets when the app restarts.
        /// </summary>
        internal const int RegWizardReminderIntervalDays = 3;

        private readonly MelsaRa.License.RegWizardLib.UI.Controls.TrialBar2Control _trialBarControl;
        private readonly MelsaRa.ShutUp10.WinApp.MainWindow _mainWindow;
        private readonly AppClientLicense _license = new AppClientLicense();
        private readonly AppLiveUpdate _liveUpdate;
        private readonly Action _refreshLicenseCallback;

        /// <summary>
        /// Set whenever the wizard is shown. Once set, it stops both the background reminder and
        /// the close/minimize prompt for the rest of the process.
        /// </summary>
        private bool _regWizardShownThisSession;
        private DateTime? _lastRegWizardReminderUtc;

        internal AppLicensing(MelsaRa.ShutUp10.WinApp.MainWindow mainWindow, MelsaRa.License.RegWizardLib.UI.Controls.TrialBar2Control trialBarControl, Action refreshLicenseCallback)
        {
            _mainWindow = mainWindow;
            _trialBarControl = trialBarControl;
            _refreshLicenseCallback = refreshLicenseCallback;
            // The live-update helper is given the same license instance that this class validates,
            // so both read one shared license state.
            _liveUpdate = new AppLiveUpdate(_license);
        }

        internal void Init()
        {
            if (_trialBarControl != null)
            {
                // The trial bar's button opens the wizard directly, without validating the license
                // again first.
                _trialBarControl.LaunchRegWizardCallback = () => LicenseUpdate(true, false, true);
                // The trial bar stays hidden until UpdateLicenseInMainWindow finds a trial
                // license.
                _trialBarControl.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (MelsaRa.ShutUp10.WinApp.App.RunInBackground)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("Background mode detected - skipping interactive license validation and update check");
                try
                {
                    // Validates on the calling thread and shows no wait cursor.
                    ValidateLicenseBackground("background-startup");
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"License validation result: Valid={_license.IsLicenseValid}, Trial={_license.IsTrial}, HasLicense={_license.HasLicense}");

                    if (_license.IsTrial)
                    {
                        int daysLeft = _license.GetTrialDaysLeft();
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"Trial license: {daysLeft} days remaining");
                        MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrial = true;
                        MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrialExpired = daysLeft <= 0;
                    }
                    else if (_license.HasLicense)
                    {
                        MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrial = false;
                        MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrialExpired = false;
                    }

                    UpdateValidatedLicenseInMainWindow();

                    // True only for a trial with TrialExpiryWarningDays or fewer days left. A
                    // non-trial license that is invalid is caught by the IsLicenseValid test
                    // below.
                    bool hasUnlicensedOrNearExpiryTrial = _license.IsTrial && _license.GetTrialDaysLeft() <= TrialExpiryWarningDays;
                    if (!_license.IsLicenseValid || hasUnlicensedOrNearExpiryTrial)
                    {
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("Autostart mode with unlicensed/near-expiry state - showing RegWizard once");
                        // The window is shown before the wizard opens, because in autostart mode
                        // it may still be hidden.
                        _mainWindow.ShowWindow(true);
                        LicenseUpdate(true, false, true);
                        _regWizardShownThisSession = true;
                    }
                }
                catch (Exception ex)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("License validation failed in background mode: " + ex.Message);
                }
                // Background mode returns here, so it never reaches the update check below.
                return;
            }

            // The dispatcher is captured on the UI thread, because the continuation runs on a
            // thread-pool thread and must marshal its UI work back.
            var dispatcher = _mainWindow.Dispatcher;

            Task.Run(() =>
            {
                try
                {
                    // Validating on a worker task keeps the UI responsive. Exceptions are logged
                    // and swallowed, so the continuation still runs and reads whatever state the
                    // license holds.
                    ValidateLicenseBackground("startup-license-update");
                }
                catch (Exception ex)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug(ex);
                }
            }).ContinueWith(_ =>
            {
                // Showing the wizard, writing to the window and updating the trial bar all need
                // the UI thread.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    bool hasUnlicensedOrNearExpiryTrial = _license.IsTrial && _license.GetTrialDaysLeft() <= TrialExpiryWarningDays;
                    if (!_license.IsLicenseValid || hasUnlicensedOrNearExpiryTrial)
                    {
                        // The licenseAlreadyValidated argument is true, so LicenseUpdateInternal
                        // does not repeat the validation that just ran on the worker task.
                        LicenseUpdate(true, false, true);
                        _regWizardShownThisSession = true;
                    }
                    else
                    {
                        if (_license.IsTrial)
                        {
                            MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrial = true;
                            MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrialExpired = _license.GetTrialDaysLeft() <= 0;
                        }
                        else
                        {
                            MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrial = false;
                            MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrialExpired = false;
                        }
                        // Only this branch refreshes the window directly, because in the other
                        // branch LicenseUpdateInternal ends with the same refresh.
                        UpdateValidatedLicenseInMainWindow();
                    }
                    if (!MelsaRa.ShutUp10.WinApp.App.RunInBackground)
                    {
                        DoUpdateCheck(false);
                    }
                }));
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// The check is queued at ApplicationIdle priority, so it runs only after pending layout
        /// and input work on the UI thread has been handled.
        /// </summary>
        public void DoUpdateCheck(bool force)
        {
            // Ensure update check always runs on UI thread for consistency
            _mainWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                _liveUpdate.DoUpdateCheck(force);
            }));
        }

        internal Task<AppLiveUpdate.ManualCheckResultEnum> DoManualUpdateCheckAsync()
        {
            return _liveUpdate.DoManualUpdateCheckAsync();
        }

#pragma warning disable IL2026
        internal Task<AppLiveUpdate.OfferUpdateResultEnum> OfferKnownUpdateAsync()
        {
            return _liveUpdate.OfferKnownUpdateAsync();
        }
#pragma warning restore IL2026

        internal DateTime? LastUpdateCheckAttemptUtc
        {
            get { return _liveUpdate.LastCheckAttemptUtc; }
        }

        internal bool LastUpdateCheckAnswered
        {
            get { return _liveUpdate.LastCheckAnswered; }
        }

        public bool CheckForLiveUpdateAfterExit()
        {
#pragma warning disable IL2026
            return _liveUpdate.CheckForLiveUpdateAfterExit();
#pragma warning restore IL2026
        }

        internal MelsaRa.License.LiveUpdateLib.Logic.LiveUpdate.CheckOutcomeEnum LastUpdateCheckOutcome
        {
            get { return _liveUpdate.LastCheckOutcome; }
        }

        internal MelsaRa.License.SharedLib.Data.UpdateCheck UpdateCheck
        {
            get { return _liveUpdate.UpdateCheck; }
        }

        /// <summary>
        /// If the license is still unusable after the wizard and shutDownApp is true, the whole
        /// application shuts down with ErrorLicenseInvalid.
        /// </summary>
        private void LicenseUpdate(bool forceShowRegWizard, bool shutDownApp, bool licenseAlreadyValidated = false)
        {
            if (!LicenseUpdateInternal(forceShowRegWizard, licenseAlreadyValidated) && shutDownApp)
            {
                ((MelsaRa.ShutUp10.WinApp.App)System.Windows.Application.Current).ShutdownApp(MelsaRa.ShutUp10.WinApp.App.AppStartResult.ErrorLicenseInvalid);
            }
        }

        private bool IsMainWindowVisible => _mainWindow != null && _mainWindow.IsVisible;

        /// <summary>
        /// Returns whether the window ended with a license. An exception anywhere in the try block
        /// is logged, and control then falls through to the final refresh, which decides the
        /// result.
        /// </summary>
        private bool LicenseUpdateInternal(bool forceShowRegWizard, bool licenseAlreadyValidated = false)
        {
            try
            {
                if (!licenseAlreadyValidated)
                {
                    ValidateLicense(forceShowRegWizard ? "forced-license-update" : "startup-license-update");
                }

                // handle valid or invalid license
                forceShowRegWizard = forceShowRegWizard || !_license.IsLicenseValid || _license.IsTrial;
                if (forceShowRegWizard)
                {
                    // The main window is disabled while the wizard is modal, so the user cannot
                    // change settings behind it.
                    EnableMainWindow(false);
                }

                // check if there is a valid internet connection in fortress or BlueCon mode
                if (!MelsaRa.ShutUp10.WinApp.App.RunInBackground && forceShowRegWizard && (MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsFortressMode || MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsBlueCon) && !MelsaRa.Shared.Lib.Base.Support.InternetConnection.IsConnected)
                {
                    MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(MelsaRa.License.RegWizardLib.Properties.Resources.Message_InvalidLicenseNoInternet_Text,
                        MelsaRa.License.RegWizardLib.Properties.Resources.Message_InvalidLicenseNoInternet_Title,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error,
                        false);

                    // In these modes the wizard is not shown when offline. The window is enabled
                    // again and false is returned without touching the trial flags.
                    EnableMainWindow(true);
                    return false;
                }

                // show registration wizard and update config
                if (forceShowRegWizard)
                {
                    // The wizard is centred on the screen when the main window is hidden, for
                    // example after autostart. Otherwise it is placed over the window.
                    bool centerScreen = !IsMainWindowVisible;
                    ShowRegWizard(centerScreen);
                    EnableMainWindow(true);
                }

                // sync the shared trial cache with the canonical validation result
                if (!_license.HasLicense)
                {
                    MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrialExpired = true;
                    MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrial = true;
                }

                // The trial flags are set from the current license state, so they match what the
                // wizard may just have changed. With 0 days left IsTrialExpired becomes true, and
                // with 1 day left it stays false.
                if (_license.IsTrial)
                {
                    MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrial = true;
                    MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrialExpired = _license.GetTrialDaysLeft() <= 0;
                }
                else
                {
                    MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrial = false;
                    MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.IsTrialExpired = false;
                }
            }
            catch (Exception ex) { MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug(ex); }

            return UpdateValidatedLicenseInMainWindow();
        }

        private void ShowRegWizard(bool centerScreen)
        {
            _regWizardShownThisSession = true;

            // UpdateLicenseInMainWindow is passed as the wizard's callback. That overload
            // validates the license again before it refreshes the window.
            AppRegWizard regWizard = new AppRegWizard(UpdateLicenseInMainWindow, _license);
            regWizard.ShowDialog(centerScreen);
        }

        private void ValidateLicense(string context)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Uses a wait cursor, so it is meant for UI-thread callers. The worker task in
                // Init uses ValidateLicenseBackground instead.
                using (new MelsaRa.Shared.Lib.UI.Support.WaitCursor())
                {
                    _license.ValidateLicense();
                }
            }
            finally
            {
                // Runs in finally, so the timing is logged even when validation throws, and the
                // exception still reaches the caller.
                sw.Stop();
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"License validation '{context}' finished in {sw.ElapsedMilliseconds} ms");
            }
        }

        private void ValidateLicenseBackground(string context)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                _license.ValidateLicense();
            }
            finally
            {
                sw.Stop();
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"License validation '{context}' finished in {sw.ElapsedMilliseconds} ms");
            }
        }

        private bool UpdateLicenseInMainWindow()
        {
            return UpdateLicenseInMainWindow(false);
        }

        private bool UpdateValidatedLicenseInMainWindow()
        {
            return UpdateLicenseInMainWindow(true);
        }

        /// <summary>
        /// Returns false when there is no license or when the refresh throws. It returns true for
        /// any licensed state, an overdue trial included.
        /// </summary>
        private bool UpdateLicenseInMainWindow(bool licenseAlreadyValidated)
        {
            try
            {
                if (!licenseAlreadyValidated)
                {
                    ValidateLicense("ui-refresh");
                }

                // Nothing is refreshed without a license, and the window keeps whatever enabled
                // state it had.
                if (!_license.HasLicense)
                    return false;

                _refreshLicenseCallback?.Invoke();

                if (_license.IsTrial)
                {
                    // show trial bar only in trial
                    if (_trialBarControl != null)
                    {
                        _trialBarControl.Visibility = System.Windows.Visibility.Visible;
                    }

                    // Less than 1 day left means the trial is overdue. With 0 or a negative count
                    // the bar switches to its overdue display, and the window still stays enabled.
                    if (_license.GetTrialDaysLeft() < 1)
                    {
                        // show count for trial overdue
                        if (_trialBarControl != null)
                        {
                            _trialBarControl.IsTrialOverdue = true;
                            _trialBarControl.SetDaysLeft(_license.GetTrialDaysLeft());
                        }

                        EnableMainWindow(true);
                        return true;
                    }
                    else
                    {
                        // The window is enabled before the trial bar is updated, so a trial with
                        // days left can still be used.
                        EnableMainWindow(true);
                        if (_trialBarControl != null)
                        {
                            _trialBarControl.SetDaysLeft(_license.GetTrialDaysLeft());
                        }
                    }
                }
                else
                {
                    EnableMainWindow(true);
                    // hide trial info
                    if (_trialBarControl != null)
                    {
                        _trialBarControl.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }

                return true;
            }
            catch (Exception ex) { MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug(ex); }

            return false;
        }

        private void EnableMainWindow(bool value)
        {
            // The property is written only when the value changes. A null window is ignored, which
            // lets the class run without one.
            if (_mainWindow != null && _mainWindow.IsEnabled != value)
            {
                _mainWindow.IsEnabled = value;
            }
        }

        /// <summary>
        /// Validates the license again before forcing the wizard, unlike the callback on the trial
        /// bar.
        /// </summary>
        public void ShowRegWizardForced()
        {
            LicenseUpdate(true, false);
        }

        /// <summary>
        /// Checks its suppression rules in order: a valid non-trial license, then a wizard already
        /// shown this session, then the interval. For example, a reminder 2.5 days after the last
        /// one is suppressed because 2.5 &lt; 3.
        /// </summary>
        public bool ShowRegWizardFromBackgroundReminder()
        {
            if (_license.IsLicenseValid && !_license.IsTrial)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("RegWizard background reminder suppressed: valid non-trial license present");
                return false;
            }

            if (_regWizardShownThisSession)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("RegWizard background reminder suppressed: already shown this session");
                return false;
            }

            if (_lastRegWizardReminderUtc.HasValue)
            {
                var elapsed = DateTime.UtcNow - _lastRegWizardReminderUtc.Value;
                if (elapsed.TotalDays < RegWizardReminderIntervalDays)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"RegWizard background reminder suppressed: last shown {elapsed.TotalHours:F1}h ago (interval: {RegWizardReminderIntervalDays} days)");
                    return false;
                }
            }

            // The time is recorded before the wizard opens, so the interval counts from this
            // attempt even if the wizard then exits early, for example when it cannot connect.
            _lastRegWizardReminderUtc = DateTime.UtcNow;
            ShowRegWizardForced();
            return true;
        }

        /// <summary>
        /// Prompts at most once per session, only for a trial, and never in background mode. Unlike
        /// the forced path, it shows the wizard without validating or disabling the window.
        /// </summary>
        public void ShowRegWizardOnCloseOrMinimize()
        {
            if (_regWizardShownThisSession)
            {
                return;
            }

            if (MelsaRa.ShutUp10.WinApp.App.RunInBackground)
            {
                return;
            }

            if (!_license.IsTrial)
                return;

            // The flag is set before the modal wizard opens, so a close or minimize while it is
            // open does not prompt again.
            _regWizardShownThisSession = true;

            ShowRegWizard(!IsMainWindowVisible);
        }

        public void RevokeLicense()
        {
            _license.RevokeLicense();
        }

        public MelsaRa.License.SharedLib.OOLicenseResult.LicenseValidityEnum GetLicenseValidity
        {
            get { return _license.GetLicenseValidity(); }
        }

        public DateTime? GetLicenseEndTimeUtc
        {
            get { return _license.GetLicenseEndTimeUtc(); }
        }

        public string GetSerialNoWithDashes
        {
            get { return _license.GetSerialNoWithDashes(); }
        }
    }
}
