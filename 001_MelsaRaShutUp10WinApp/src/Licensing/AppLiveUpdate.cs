/*
 * Connects the base live-update engine to this app's settings, service and WPF windows, and adds a
 * manual check that reports an outcome. The constructor chain builds the LiveUpdateInfo from the
 * client license and the stored UpdateCheck. It then wraps the update-information callback so that
 * each finished attempt records whether its data was valid and bumps a counter.
 * DoManualUpdateCheckAsync snapshots that counter and polls it, then waits for the UpdateCheck
 * timestamp to move. Manual checks are throttled against both the last check and a
 * last-manual-attempt time kept in user settings. Download requests from the engine hide, show or
 * shut down the app on its dispatcher.
 */
using MelsaRa.License.ClientLib;
using MelsaRa.License.LiveUpdateLib.Logic;
using MelsaRa.License.SharedLib.Data;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Support.Icons;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MelsaRa.ShutUp10.WinApp.Licensing
{
	internal class AppLiveUpdate : LiveUpdate
	{
		internal UpdateCheck UpdateCheck { get; }

		/// <summary>
		/// Takes the UpdateCheck from global settings. The chain below passes that same value both
		/// into the LiveUpdateInfo and into the UpdateCheck property.
		/// </summary>
		internal AppLiveUpdate(ClientLicense appClientLicense) : this(appClientLicense, Globals.GlobalSettingsManager.GlobalSettings.UpdateCheck)
		{
		}

		/// <summary>
		/// This extra constructor lets CreateLiveUpdateInfo run before base(...) while still
		/// handing the same updateCheck on.
		/// </summary>
		private AppLiveUpdate(ClientLicense appClientLicense, UpdateCheck updateCheck) : this(updateCheck, CreateLiveUpdateInfo(appClientLicense, updateCheck))
		{
		}

		private AppLiveUpdate(UpdateCheck updateCheck, LiveUpdateInfo liveUpdateInfo) : base(liveUpdateInfo)
		{
			this.UpdateCheck = updateCheck;

			// The license's callback is captured before being replaced, so the wrapper calls the
			// original and not itself.
			var innerCallback = liveUpdateInfo.GetUpdateInformationV2Callback;
			liveUpdateInfo.GetUpdateInformationV2Callback = () =>
			{
				OOUpdateInformationV2? information = null;
				try
				{
					information = innerCallback?.Invoke();
					return information;
				}
				finally
				{
					// The finally runs on both return and exception. A callback that throws leaves
					// information null, so that attempt still counts as finished, with invalid
					// data.
					_lastAttemptDataValid = information?.IsDataValid ?? false;
					// The counter is incremented after the flag is written, so a waiter that sees
					// the higher count reads this attempt's flag.
					Interlocked.Increment(ref _completedCheckAttempts);
				}
			};
		}

		/// <summary>
		/// SaveSettingsCallback persists the same updateCheck through the service, and installing
		/// after exit is switched off here.
		/// </summary>
		private static LiveUpdateInfo CreateLiveUpdateInfo(ClientLicense appClientLicense, UpdateCheck updateCheck) =>
			new()
			{
				DownloadRequestCallback = DownloadRequestCallback,
				SaveSettingsCallback = () => GlobalServiceManager.UpdateUpdateCheck(updateCheck),
				GetUpdateInformationV2Callback = appClientLicense.GetUpdateInformationV2,
				MoreInfoURICallback = SharedGlobals.OpenLiveUpdateMoreInfo,
				UpdateCheck = updateCheck,
				ProductImage = ImageConvert.PathToIconSource(SharedGlobals.ApplicationIcon, new System.Drawing.Size(48, 48)),
				ProductName = SharedGlobals.InstallDisplayName,
				ProductVersion = Product.VersionWithoutRevision,
				DownloadPath = SharedGlobals.DownloadPath,
				AllowInstallAfterExit = false,
			};

		/// <summary>
		/// Minimum gap between a manual check and the most recent check or manual attempt, passed
		/// to UpdateCheckThrottle.IsThrottled.
		/// </summary>
		private static readonly TimeSpan ManualCheckMinimumInterval = TimeSpan.FromMinutes(15);
		/// <summary>
		/// Upper bound for polling until the wrapped callback reports a finished attempt.
		/// </summary>
		private static readonly TimeSpan ManualCheckNetworkTimeout = TimeSpan.FromSeconds(90);
		/// <summary>
		/// Short wait for the timestamp to move once an attempt is known to be finished; running
		/// out of this time is not treated as failure.
		/// </summary>
		private static readonly TimeSpan ManualCheckBookkeepingTimeout = TimeSpan.FromSeconds(5);
		private int _completedCheckAttempts;
		private volatile bool _lastAttemptDataValid;

		internal enum ManualCheckResultEnum
		{
			NotSupported,
			UpdateAvailable,
			UpToDate,
			Failed,
			Throttled
		}

		internal enum OfferUpdateResultEnum
		{
			Offered,
			NoUpdateAfterAll,
			CouldNotOffer
		}

		internal async Task<ManualCheckResultEnum> DoManualUpdateCheckAsync()
		{
			var timeStampBefore = this.UpdateCheck.TimeStampLastCheck;
			var attemptsBefore = Volatile.Read(ref _completedCheckAttempts);

			// The throttle is tested before anything starts, so a throttled call records no manual
			// attempt.
			if (this.IsManualCheckThrottled(DateTime.UtcNow))
				return ManualCheckResultEnum.Throttled;

			// DoUpdateCheck is false only in Fortress or BlueCon mode. An automatic check that is
			// already running still yields true, and its completion then satisfies the wait below.
			if (!this.DoUpdateCheck(true))
				return ManualCheckResultEnum.NotSupported;

			// The time is recorded once the check has started, so it counts for throttling even if
			// the attempt later fails.
			RecordManualCheckAttempt(DateTime.UtcNow);

			// Polls every 100 ms for up to 90 s until the counter rises above the snapshot taken
			// at entry.
			var completed = await this.WaitUntilAsync(
				() => Volatile.Read(ref _completedCheckAttempts) > attemptsBefore,
				ManualCheckNetworkTimeout);

			if (!completed)
			{
				Internals.Log?.Warning("Manual update check did not complete within the timeout");
				return ManualCheckResultEnum.Failed;
			}

			// Invalid data covers a callback that threw or returned null, as well as data the
			// engine marked invalid.
			if (!_lastAttemptDataValid)
				return ManualCheckResultEnum.Failed;

			// The result of this wait is ignored: if the timestamp has not moved within 5 s, the
			// flags below are read as they stand.
			await this.WaitUntilAsync(
				() => !Nullable.Equals(this.UpdateCheck.TimeStampLastCheck, timeStampBefore),
				ManualCheckBookkeepingTimeout);

			// Both flags are needed, so an update marked available while the product is flagged
			// current still gives UpToDate.
			return this.UpdateCheck.IsUpdateAvailable && !this.UpdateCheck.IsProductCurrent
				? ManualCheckResultEnum.UpdateAvailable
				: ManualCheckResultEnum.UpToDate;
		}

		/// <summary>
		/// First tries an update the engine already holds. Only otherwise does it run a manual
		/// check, with NotSupported, Failed and Throttled all mapping to CouldNotOffer.
		/// </summary>
		internal async Task<OfferUpdateResultEnum> OfferKnownUpdateAsync()
		{
			if (this.OfferLoadedUpdate())
				return OfferUpdateResultEnum.Offered;

			// A throttled manual check would also end as CouldNotOffer, so this test only skips
			// that call.
			if (this.IsManualCheckThrottled(DateTime.UtcNow))
				return OfferUpdateResultEnum.CouldNotOffer;

			var result = await this.DoManualUpdateCheckAsync();
			return result switch
			{
				ManualCheckResultEnum.UpdateAvailable => OfferUpdateResultEnum.Offered,
				ManualCheckResultEnum.UpToDate => OfferUpdateResultEnum.NoUpdateAfterAll,
				_ => OfferUpdateResultEnum.CouldNotOffer
			};
		}

		/// <summary>
		/// Moment of the last finished check attempt, automatic or manual, in UTC. Null if the
		/// check never ran.
		/// </summary>
		internal DateTime? LastCheckAttemptUtc => MelsaRa.ShutUp10.Lib.Engine.Logic.UpdateCheckThrottle.LastCheckUtc(
			this.UpdateCheck.TimeStampLastCheck, LastManualAttemptUtc);

		/// <summary>
		/// True when the last attempt provided information on whether an update is available.
		/// False when it failed, or when only the automatic check ran after an unanswered manual
		/// check.
		/// </summary>
		internal bool LastCheckAnswered
		{
			get
			{
				// Answered gives true and Failed or Unanswered give false. Any other outcome falls
				// through to comparing timestamps.
				var outcome = this.LastCheckOutcome;
				if (outcome == CheckOutcomeEnum.Answered)
					return true;

				if (outcome == CheckOutcomeEnum.Failed || outcome == CheckOutcomeEnum.Unanswered)
					return false;

				var lastCheck = this.UpdateCheck.TimeStampLastCheck;
				if (lastCheck == null)
					return false;

				var lastManual = LastManualAttemptUtc;
				// The check counts only if it is not earlier than the manual attempt. For example,
				// a check at minute 0 and a manual attempt at minute 5 give false.
				if (lastManual != null)
					return lastCheck >= lastManual;

				return true;
			}
		}

		private bool IsManualCheckThrottled(DateTime nowUtc) =>
			MelsaRa.ShutUp10.Lib.Engine.Logic.UpdateCheckThrottle.IsThrottled(
				this.UpdateCheck.TimeStampLastCheck, LastManualAttemptUtc, nowUtc, ManualCheckMinimumInterval);

		/// <summary>
		/// Read from user settings on every access, so it is null when the settings object or its
		/// value is null.
		/// </summary>
		private static DateTime? LastManualAttemptUtc =>
			MelsaRa.ShutUp10.Lib.Engine.Configuration.AppConfig.UserSettingsManager.UserSettings?.LastManualUpdateCheckUtc;

		/// <summary>
		/// Does nothing without a settings object. Any exception while setting or saving is logged
		/// at debug level and swallowed, so the manual check carries on.
		/// </summary>
		private static void RecordManualCheckAttempt(DateTime nowUtc)
		{
			try
			{
				var settings = MelsaRa.ShutUp10.Lib.Engine.Configuration.AppConfig.UserSettingsManager.UserSettings;
				if (settings == null)
					return;

				settings.LastManualUpdateCheckUtc = nowUtc;
				MelsaRa.ShutUp10.Lib.Engine.Configuration.AppConfig.UserSettingsManager.Save();
			}
			catch (Exception ex)
			{
				Internals.Log?.Debug(ex, "Failed to persist the time of the manual update check");
			}
		}

		/// <summary>
		/// The condition is tested before each 100 ms delay, so a condition that is already true
		/// returns at once. The timeout is only checked between polls, so the total wait can run
		/// about 100 ms past it.
		/// </summary>
		private async Task<bool> WaitUntilAsync(Func<bool> condition, TimeSpan timeout)
		{
			var stopwatch = Stopwatch.StartNew();
			while (!condition())
			{
				if (stopwatch.Elapsed >= timeout)
					return false;

				await Task.Delay(TimeSpan.FromMilliseconds(100));
			}

			return true;
		}

		/// <summary>
		/// Returns false only in Fortress or BlueCon mode. Otherwise it returns true even when the
		/// base reports a check already running, which is only logged.
		/// </summary>
		internal bool DoUpdateCheck(bool force)
		{
			if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
				return false;

			if (!base.DoUpdateCheck(force))
				Internals.Log?.Debug("An automatic update check was already running - no second request was sent");

			return true;
		}

		internal bool CheckForLiveUpdateAfterExit()
		{
            // Portable installs are also excluded here. The base call's outcome is not inspected.
            if (SharedConfig.IsFortressMode || SharedConfig.IsPortable || SharedConfig.IsBlueCon)
				return false;

			base.CheckForLiveUpdateAfterExit();

			return true;
		}

		/// <summary>
		/// Wait hides the main window, Resume shows it again and Shutdown exits the app; any other
		/// value is ignored.
		/// </summary>
		private static void DownloadRequestCallback(LiveUpdateInfo.DownloadRequestEnum downloadRequest)
		{
			switch (downloadRequest)
			{
				case LiveUpdateInfo.DownloadRequestEnum.Wait:
                    SafeInvokeOnMainWindow(w => w.Hide());
					break;

				case LiveUpdateInfo.DownloadRequestEnum.Resume:
                    SafeInvokeOnMainWindow(w => w.Show());
					break;

				case LiveUpdateInfo.DownloadRequestEnum.Shutdown:
                    SafeInvokeShutdown();
					break;
			}
		}

        /// <summary>
        /// Invokes an action on the main window's dispatcher. Silently does nothing if the Application does not exist
        /// or none of its Windows is available - e.g. when the Download is triggered headless via COM.
        /// </summary>
        private static void SafeInvokeOnMainWindow(Action<Window> action)
        {
            if (Application.Current is not { } app)
                return;

            var dispatcher = app.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            // BeginInvoke queues the work without blocking the caller. Shutdown state is checked
            // again inside because shutdown may begin before the queued work runs.
            dispatcher.BeginInvoke(() =>
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;

                // Only a main window that exists and is loaded is acted on.
                if (app.MainWindow is not { IsLoaded: true } mainWindow)
                    return;

                try
                {
                    // An InvalidOperationException from the action is dropped; other exceptions
                    // are not caught here.
                    action(mainWindow);
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        /// <summary>
        /// Invokes an AppShutdown on the applcation's context. Silently does nothing if the context is not actually an App.
        /// </summary>
        private static void SafeInvokeShutdown()
        {
            if (Application.Current is not App app)
                return;

            var dispatcher = app.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;

            dispatcher.BeginInvoke(() =>
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return;
                
                // Runs on the dispatcher thread and passes the after-exit live-update result as
                // the shutdown reason.
                app.ShutdownApp(App.AppStartResult.SuccessLiveUpdateCheckAfterExit);
            });
        }
	}
}
