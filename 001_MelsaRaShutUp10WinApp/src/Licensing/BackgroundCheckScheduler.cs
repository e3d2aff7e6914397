/*
 * Runs a silent update check and a license expiry check on a background-priority dispatcher timer,
 * roughly every four hours with random jitter. When a check finds the license expired or close to
 * expiry, it shows the registration wizard at once if the user is active. If the user is idle, it
 * parks the result, and later ticks retry it until the user returns or fifteen idle ticks pass.
 * Network failures in the update check switch the next interval to a backoff starting at fifteen
 * minutes. Start must be called before any tick happens, and Stop or Dispose ends the timer and
 * drops any parked result.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Threading;
using MelsaRa.ShutUp10.WinApp.Licensing;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Premium.Licensing;
using MelsaRa.License.SharedLib.OOLicenseResult;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.WinApp.Licensing;

/// <summary>
/// Runs periodic tasks during app's life with random delays.
/// </summary>
internal sealed class BackgroundCheckScheduler : IDisposable
{
	/// <summary>
	/// Nominal gap between checks; the jitter shifts it by up to 30 minutes either way.
	/// </summary>
	private static readonly TimeSpan BaseInterval = TimeSpan.FromHours(4);
	private static readonly TimeSpan MaxJitter = TimeSpan.FromMinutes(30);
	/// <summary>
	/// Tick interval used while a parked notification waits for the user to return.
	/// </summary>
	private static readonly TimeSpan IdleRetryInterval = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan InitialRetryInterval = TimeSpan.FromMinutes(15);
	private static readonly TimeSpan MaxRetryInterval = TimeSpan.FromHours(2);
	
	/// <summary>
	/// Holds one tick's findings; only the three flags in RequiresUserNotification decide whether a
	/// wizard is shown.
	/// </summary>
	private sealed class BackgroundCheckResult
	{
		public bool UpdateCheckPerformed { get; set; }
		public bool NetworkFailure { get; set; }
		public LicenseValidityEnum LicenseValidity { get; set; }
		public DateTime? LicenseEndTimeUtc { get; set; }
		public int DaysRemaining { get; set; }
		public bool IsTrialExpiringSoon { get; set; }
		public bool IsLicenseExpiringSoon { get; set; }
		public bool IsExpired { get; set; }

		public bool RequiresUserNotification => IsExpired || IsTrialExpiringSoon || IsLicenseExpiringSoon;
	}

	/// <summary>
	/// Fifteen idle ticks are allowed: the first comes after a full interval and the other fourteen
	/// follow two minutes apart.
	/// </summary>
	private const int MaxIdleRetries = 15;
	/// <summary>
	/// Caps the failure count used for backoff, which also bounds the shift in
	/// CalculateNextInterval.
	/// </summary>
	private const int MaxNetworkRetries = 5;

	private readonly AppLicensing _appLicensing;
	private readonly Dispatcher _dispatcher;
	private DispatcherTimer? _timer;
	/// <summary>
	/// Set for the duration of PerformBackgroundChecks; a tick that sees it set does nothing.
	/// </summary>
	private bool _checkInProgress;
	private bool _disposed;
	/// <summary>
	/// While this is set, ticks only retry the parked _pendingResult and run no new checks.
	/// </summary>
	private bool _hasPendingNotification;
	private BackgroundCheckResult? _pendingResult;
	private int _idleRetryCount;
	private int _consecutiveNetworkFailures;

	internal BackgroundCheckScheduler(AppLicensing appLicensing, Dispatcher dispatcher)
	{
		_appLicensing = appLicensing ?? throw new ArgumentNullException(nameof(appLicensing));
		_dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
	}

	internal void Start()
	{
		// Repeated calls do nothing while a timer exists. The first interval uses the jittered
		// base, whatever failures came before.
		if (_timer != null)
			return;

		_timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
		{
			Interval = CalculateNextInterval()
		};
		_timer.Tick += OnTimerTick;
		_timer.Start();

		Internals.Log?.Debug($"BackgroundCheckScheduler started. Next check in {_timer.Interval.TotalMinutes:F0} minutes");
	}

	/// <summary>
	/// Drops any parked notification but keeps the failure count. A later Start creates a new
	/// timer.
	/// </summary>
	internal void Stop()
	{
		_timer?.Stop();
		_timer = null;
		_hasPendingNotification = false;
		_pendingResult = null;
	}

	public void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;

		Stop();
	}

	private void OnTimerTick(object? sender, EventArgs e)
	{
		// A parked result takes over the tick, so no new checks run until it is shown or
		// discarded.
		if (_hasPendingNotification)
		{
			// Try to show the deferred notification
			HandleDeferredNotification();
			return;
		}

		if (_checkInProgress)
			return;

		_checkInProgress = true;
		try
		{
			PerformBackgroundChecks();
		}
		finally
		{
			_checkInProgress = false;
			// Runs even if a check throws. It also runs right after a result was parked, so the
			// first retry comes a full interval later.
			RescheduleTimer();
		}
	}

	private void PerformBackgroundChecks()
	{
		Internals.Log?.Debug("BackgroundCheckScheduler: performing periodic check");

		var result = new BackgroundCheckResult();

		// Update check (silent, no UI)
		try
		{
			if (!SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon)
			{
				// The returned bool is not used: reaching the next line counts as success and
				// clears the failure streak.
				_appLicensing?.DoUpdateCheck(force: false);
				result.UpdateCheckPerformed = true;
				_consecutiveNetworkFailures = 0;
			}
		}
		catch (Exception ex)
		{
			Internals.Log?.Debug("BackgroundCheckScheduler: update check failed: " + ex.Message);
			// Only network-type failures, found anywhere in the inner-exception chain, lengthen
			// the streak. Other exceptions leave it unchanged.
			if (IsNetworkRelatedFailure(ex))
			{
				result.NetworkFailure = true;
				_consecutiveNetworkFailures++;
			}
		}

		// License/trial expiration check
		try
		{
			var licenseValidity = _appLicensing?.GetLicenseValidity;
			var licenseEndTimeUtc = _appLicensing?.GetLicenseEndTimeUtc;

			// The fields are filled only when both values exist, but the switch still runs on
			// validity alone.
			if (licenseValidity != null && licenseEndTimeUtc != null)
			{
				result.LicenseValidity = licenseValidity.Value;
				result.LicenseEndTimeUtc = licenseEndTimeUtc;
			}

			switch (licenseValidity)
			{
				case LicenseValidityEnum.Valid:
					break;

				case LicenseValidityEnum.Trial:
					if (licenseEndTimeUtc != null)
					{
						// The cast truncates toward zero, so 10.9 days gives 10 and -0.5 gives 0,
						// which counts as expired.
						result.DaysRemaining = (int)(licenseEndTimeUtc.Value - DateTime.UtcNow).TotalDays;
						// A trial warns from 10 days down to 1; 0 or fewer means expired.
						result.IsTrialExpiringSoon = result.DaysRemaining <= 10 && result.DaysRemaining > 0;
						result.IsExpired = result.DaysRemaining <= 0;
					}
					break;

				case LicenseValidityEnum.LicenseExpired:
					if (licenseEndTimeUtc != null)
					{
						result.DaysRemaining = (int)(licenseEndTimeUtc.Value - DateTime.UtcNow).TotalDays;
						// This case uses a 14-day window. For example, 14.5 days gives 14, which
						// warns.
						result.IsLicenseExpiringSoon = result.DaysRemaining <= 14 && result.DaysRemaining > 0;
						result.IsExpired = result.DaysRemaining <= 0;
					}
					break;

				case LicenseValidityEnum.Invalid:
					// Needs no end time and always counts as expired.
					result.IsExpired = true;
					break;

				// Also catches a null validity; no notification follows.
				default:
					Internals.Log?.Warning($"BackgroundCheckScheduler: unhandled license validity '{licenseValidity}' - skipping notification");
					break;
			}
		}
		catch (Exception ex)
		{
			Internals.Log?.Debug("BackgroundCheckScheduler: license check failed: " + ex.Message);
		}

		if (result.RequiresUserNotification)
		{
			if (UserPresenceDetector.IsUserPresent())
			{
				ShowNotification(result);
			}
			else
			{
				Internals.Log?.Debug("BackgroundCheckScheduler: user idle, deferring notification");
				_hasPendingNotification = true;
				_pendingResult = result;
				// Resetting here gives each newly parked result the full fifteen idle ticks.
				_idleRetryCount = 0;
			}
		}

		Internals.Log?.Debug("BackgroundCheckScheduler: periodic check completed");
	}

	private void HandleDeferredNotification()
	{
		// Each idle tick counts. The fifteenth drops the result and returns to the normal
		// schedule, while earlier ones set the two-minute interval.
		if (!UserPresenceDetector.IsUserPresent())
		{
			_idleRetryCount++;
			if (_idleRetryCount >= MaxIdleRetries)
			{
				Internals.Log?.Debug("BackgroundCheckScheduler: max idle retries reached, discarding deferred notification");
				_hasPendingNotification = false;
				_pendingResult = null;
				RescheduleTimer();
			}
			else if (_timer != null)
			{
				_timer.Interval = IdleRetryInterval;
			}
			return;
		}

		// User is back - show the deferred notification
		if (_pendingResult != null)
		{
			ShowNotification(_pendingResult);
		}
		_hasPendingNotification = false;
		_pendingResult = null;
		RescheduleTimer();
	}

	private void ShowNotification(BackgroundCheckResult result)
	{
		// Expired takes precedence over the two expiring-soon flags. A display error is only
		// logged, and a parked result is cleared by the caller anyway.
		try
		{
			if (result.IsExpired)
			{
				Internals.Log?.Debug("BackgroundCheckScheduler: showing expiration notification");
				_appLicensing?.ShowRegWizardFromBackgroundReminder();
			}
			else if (result.IsTrialExpiringSoon)
			{
				Internals.Log?.Debug($"BackgroundCheckScheduler: trial expiring in {result.DaysRemaining} days");
				_appLicensing?.ShowRegWizardOnCloseOrMinimize();
			}
			else if (result.IsLicenseExpiringSoon)
			{
				Internals.Log?.Debug($"BackgroundCheckScheduler: license expiring in {result.DaysRemaining} days");
				_appLicensing?.ShowRegWizardOnCloseOrMinimize();
			}
		}
		catch (Exception ex)
		{
			Internals.Log?.Debug("BackgroundCheckScheduler: notification display failed: " + ex.Message);
		}
	}

	private void RescheduleTimer()
	{
		if (_timer == null)
			return;

		_timer.Interval = CalculateNextInterval(_consecutiveNetworkFailures);
		Internals.Log?.Debug($"BackgroundCheckScheduler: next check in {_timer.Interval.TotalMinutes:F0} minutes");
	}

	/// <summary>
	/// With failures, the interval is 15, 30, 60 and then 120 minutes, and stays at 120 from the
	/// fourth failure on. Without failures, 4 h is moved by up to 30 min each way, giving 3.5 to
	/// 4.5 h, so the 1-hour floor is not reached with these constants.
	/// </summary>
	private static TimeSpan CalculateNextInterval(int consecutiveFailures = 0)
	{
		var cappedFailures = Math.Min(consecutiveFailures, MaxNetworkRetries);
		if (cappedFailures > 0)
		{
			// The shift doubles the interval per failure and is at most 4, giving 16 × 15 min =
			// 240 min, which the cap cuts to 120.
			var retryTicks = Math.Min(InitialRetryInterval.Ticks * (1L << (cappedFailures - 1)), MaxRetryInterval.Ticks);
			return TimeSpan.FromTicks(retryTicks);
		}

		var randomBytes = new byte[4];
		RandomNumberGenerator.Fill(randomBytes);
		var randomInt = BitConverter.ToInt32(randomBytes, 0);
		// Map int32 to [-1.0, 1.0] by dividing by int.MaxValue (≈2.1e9).
		// Edge case: int.MinValue would fall just below -1.0, so it is mapped to exactly -1.0.
		var jitterFraction = randomInt == int.MinValue ? -1.0 : (randomInt / (double)int.MaxValue);
		// For example, a fraction of 0.5 gives +15 min, for an interval of 4 h 15 min.
		var jitterTicks = (long)(MaxJitter.Ticks * jitterFraction);
		var interval = BaseInterval + TimeSpan.FromTicks(jitterTicks);
		if (interval < TimeSpan.FromHours(1))
			interval = TimeSpan.FromHours(1);
		return interval;
	}

	private static bool IsNetworkRelatedFailure(Exception ex)
	{
		if (ex is System.Net.WebException || ex is System.Net.Http.HttpRequestException)
			return true;
		if (ex is System.Net.Sockets.SocketException)
			return true;
		if (ex is TimeoutException)
			return true;

		// Recursing into InnerException lets a network error wrapped in other exceptions still
		// count.
		return ex.InnerException != null && IsNetworkRelatedFailure(ex.InnerException);
	}
}
