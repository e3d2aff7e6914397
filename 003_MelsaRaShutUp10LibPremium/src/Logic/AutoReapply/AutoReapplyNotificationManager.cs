using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Win32;

using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Properties;

using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.ShutUp10.RecallTerminator.Lib.UI;

using Microsoft.Toolkit.Uwp.Notifications;

namespace MelsaRa.ShutUp10.Lib.Premium.Logic.AutoReapply
{
    /// <summary>
    /// Manages notifications for auto-reapplied settings.
    /// Reads auto-reapply events and shows toast notifications.
    /// </summary>
    public class AutoReapplyNotificationManager
    {
        private readonly AutoReapplyEventReader _eventReader;
        private static readonly object _activationRegistrationLock = new object();
        private static bool _toastActivationRegistered;

        /// <summary>
        /// Raised when the user clicks on a toast notification, with the setting codes.
        /// </summary>
        public static Action<string>? OnNotificationActivated { get; set; }

        /// <summary>
        /// Thread-synchronization lock for pending events and aggregation state.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Pending events awaiting aggregation before notification is shown.
        /// </summary>
        private readonly List<AutoReapplyEvent> _pendingEvents = new List<AutoReapplyEvent>();

        /// <summary>
        /// Start time of the current aggregation window. Null if no aggregation window is active.
        /// </summary>
        private DateTime? _aggregationWindowStart;

        /// <summary>
        /// Timestamps of recently shown notifications, used for global notification suppression.
        /// </summary>
        private readonly List<DateTime> _recentNotificationTimestamps = new List<DateTime>();

        /// <summary>
        /// Timestamps of recently shown suppression notifications, keyed by setting ID.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recentSuppressionNotifications =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Timestamps of the last notification shown per setting (for per-setting cooldown).
        /// </summary>
        private readonly Dictionary<string, DateTime> _perSettingLastNotified =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes a new instance of the AutoReapplyNotificationManager class.
        /// </summary>
        public AutoReapplyNotificationManager()
        {
            // Order matters: the activation handler is hooked up first, the global rate-limit
            // history is restored next, and every event already waiting is marked as shown last.
            // Without that last step, events recorded before this instance existed would be
            // toasted on the first poll.
            _eventReader = new AutoReapplyEventReader();
            RegisterToastActivationHandler();
            LoadPersistedTimestamps();
            MarkAllNewEventsAsShown();
        }

        /// <summary>
        /// Registers the toast notification activation handler that raises <see cref="OnNotificationActivated"/>.
        /// </summary>
        private static void RegisterToastActivationHandler()
        {
            // The handler is attached to a static event, so it must be attached only once per
            // process, however many managers are created. The static lock and flag enforce this.
            lock (_activationRegistrationLock)
            {
                if (_toastActivationRegistered) return;

                try
                {
                    // The flag is set only after the subscription succeeds. If subscribing throws,
                    // the failure is logged and a later construction tries again.
                    ToastNotificationManagerCompat.OnActivated += (ToastNotificationActivatedEventArgsCompat args) =>
                    {
                        ToastArguments launchArgs = ToastArguments.Parse(args.Argument);
                        // "settingCodes" holds one setting ID or several IDs joined with ";" by
                        // the toast builders below. Subscribers get the raw string and must split
                        // it themselves. Toasts with no codes, or an empty value, raise nothing.
                        if (launchArgs.TryGetValue("settingCodes", out string? codes) && !string.IsNullOrEmpty(codes))
                        {
                            OnNotificationActivated?.Invoke(codes);
                        }
                    };
                    _toastActivationRegistered = true;
                }
                catch (Exception ex)
                {
                    Internals.Log?.Debug($"Failed to register toast activation handler: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Notifies the manager that settings have been changed by the user.
        /// Events for these settings will be suppressed.
        /// </summary>
        /// <param name="changedSettingIds">The IDs of settings that were changed.</param>
        public void NotifySettingsChanged(IReadOnlyList<string> changedSettingIds)
        {
            if (changedSettingIds == null || changedSettingIds.Count == 0)
            {
                return;
            }

            // Respect the master toggle
            NotificationSettings settings = GetNotificationSettings();
            if (!settings.Enabled)
            {
                return;
            }

            lock (_lock)
            {
                // Hybrid-mode entries may be plain IDs or connector-specific keys of the form
                // "SettingID|...". Both forms are matched by IsSettingHybridSuppressed.
                var suppressedIds = MelsaRa.ShutUp10.Lib.Engine.Config.Globals.GlobalSettingsManager?.GlobalSettings?.HybridModeSuppressedSettings;
                HashSet<string>? suppressedSet = (suppressedIds != null && suppressedIds.Count > 0)
                    ? new HashSet<string>(suppressedIds, StringComparer.OrdinalIgnoreCase)
                    : null;

                // This snapshot is taken before the loop, so a duplicate ID inside
                // changedSettingIds is not caught here and is queued twice. Both copies still
                // collapse into one toast, because ShowAggregatedNotification counts distinct IDs.
                var pendingQueued = new HashSet<string>(
                    _pendingEvents.Where(e => !string.IsNullOrEmpty(e.SettingId)).Select(e => e.SettingId),
                    StringComparer.OrdinalIgnoreCase);

                HashSet<string>? tamperProtectedSet = null;
                var tamperProtectedSettings = MelsaRa.ShutUp10.Lib.Engine.Config.Globals.GlobalSettingsManager?.GlobalSettings?.TamperProtectedSettings;
                if (tamperProtectedSettings != null && tamperProtectedSettings.Count > 0)
                {
                    tamperProtectedSet = new HashSet<string>(tamperProtectedSettings.Select(e => e.ID), StringComparer.OrdinalIgnoreCase);
                }

                // A cooldown of zero or less turns the per-setting check off (see
                // IsSettingInCooldown).
                TimeSpan cooldown = TimeSpan.FromMinutes(settings.PerSettingCooldownMinutes);
                DateTime now = DateTime.UtcNow;

                foreach (string settingId in changedSettingIds)
                {
                    // Skip settings already queued, suppressed by hybrid mode or tamper protected
                    if (pendingQueued.Contains(settingId) || IsSettingHybridSuppressed(settingId, suppressedSet) ||
                        tamperProtectedSet?.Contains(settingId) == true)
                    {
                        continue;
                    }

                    // Check per-setting cooldown
                    if (IsSettingInCooldown(settingId, cooldown, now))
                    {
                        continue;
                    }

                    _pendingEvents.Add(new AutoReapplyEvent
                    {
                        EventId = Guid.NewGuid(),
                        SettingId = settingId,
                        Timestamp = DateTime.UtcNow,
                    });
                }

                // An aggregation window that is already running is not restarted. New events join
                // it and are flushed when it ends, so a steady stream of changes cannot postpone
                // the toast forever.
                if (_pendingEvents.Count > 0 && !_aggregationWindowStart.HasValue)
                {
                    _aggregationWindowStart = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Checks for new auto-reapply events and shows notifications if enabled.
        /// </summary>
        public void CheckAndShowNewEvents()
        {
            try
            {
                NotificationSettings settings = GetNotificationSettings();
                // While notifications are turned off, new events are still marked as shown. This
                // stops a burst of stale toasts when the user turns them back on.
                if (!settings.Enabled)
                {
                    // Mark all events as shown without displaying notifications
                    MarkAllNewEventsAsShown();
                    return;
                }

                List<AutoReapplyEvent> allNewEvents = _eventReader.GetNewEvents();

                lock (_lock)
                {
                    if (allNewEvents.Count > 0)
                    {
                        // Separate suppression events (shown immediately) from normal events
                        var suppressionEvents = allNewEvents.Where(e =>
                            IsHybridModeSuppressionEvent(e) ||
                            IsTamperProtectionSuppressionEvent(e)).ToList();
                        var normalEvents = allNewEvents.Where(e =>
                            !IsHybridModeSuppressionEvent(e) && !IsTamperProtectionSuppressionEvent(e)).ToList();

                        // Handle each dedicated suppression notification type
                        foreach (var suppressionEvent in suppressionEvents)
                        {
                            if (IsTamperProtectionSuppressionEvent(suppressionEvent))
                            {
                                ShowTamperProtectionSuppressionNotification(suppressionEvent);
                            }
                            else
                            {
                                ShowHybridModeSuppressionNotification(suppressionEvent);
                            }
                        }

                        // Remove suppression events from pending (so they don't get re-aggregated)
                        if (suppressionEvents.Count > 0)
                        {
                            // A setting that now has a suppression toast is dropped from the
                            // pending batch. Otherwise the same setting would also show up in the
                            // aggregated toast.
                            var suppressedIds = new HashSet<string>(
                                suppressionEvents.Where(e => !string.IsNullOrEmpty(e.SettingId)).Select(e => e.SettingId),
                                StringComparer.OrdinalIgnoreCase);
                            _pendingEvents.RemoveAll(e => !string.IsNullOrEmpty(e.SettingId) && suppressedIds.Contains(e.SettingId));
                        }

                        // Build set of setting IDs already queued in pending (for deduplication)
                        var pendingQueued = new HashSet<string>(
                            _pendingEvents.Where(e => !string.IsNullOrEmpty(e.SettingId)).Select(e => e.SettingId),
                            StringComparer.OrdinalIgnoreCase);

                        // Check per-setting cooldown and deduplicate for normal events
                        TimeSpan cooldown = TimeSpan.FromMinutes(settings.PerSettingCooldownMinutes);
                        DateTime now = DateTime.UtcNow;

                        // Events skipped here, whether duplicates or in cooldown, are still marked
                        // as shown below. They are dropped for good and never retried.
                        foreach (var evt in normalEvents)
                        {
                            // Skip if setting is already in the pending queue
                            if (!string.IsNullOrEmpty(evt.SettingId) && pendingQueued.Contains(evt.SettingId))
                            {
                                continue;
                            }

                            // Check per-setting cooldown
                            if (!string.IsNullOrEmpty(evt.SettingId) &&
                                IsSettingInCooldown(evt.SettingId, cooldown, now))
                            {
                                Internals.Log?.Debug(
                                    $"Event for {evt.SettingId} suppressed (per-setting cooldown active)");
                                continue;
                            }

                            _pendingEvents.Add(evt);
                        }

                        // Initialize aggregation window if not active and we have pending events
                        if (!_aggregationWindowStart.HasValue && _pendingEvents.Count > 0)
                        {
                            _aggregationWindowStart = DateTime.UtcNow;
                        }

                        // Mark events as shown
                        _eventReader.MarkEventsAsShown(allNewEvents.Select(e => e.EventId).ToList());
                    }

                    // Check if aggregation window has elapsed and we have pending events
                    if (_aggregationWindowStart.HasValue && _pendingEvents.Count > 0)
                    {
                        TimeSpan windowElapsed = DateTime.UtcNow - _aggregationWindowStart.Value;
                        if (windowElapsed.TotalSeconds >= settings.AggregationIntervalSeconds)
                        {
                            FlushAggregatedNotification(settings);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug($"Error checking auto-reapply events: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the notification settings from GlobalSettings, with safe fallback defaults.
        /// </summary>
        private static NotificationSettings GetNotificationSettings()
        {
            // Fallback when global settings are not loaded: the defaults of a new
            // NotificationSettings are used.
            return Globals.GlobalSettingsManager?.GlobalSettings?.NotificationSettings
                ?? new NotificationSettings();
        }

        /// <summary>
        /// Flushes the aggregation window and shows a notification if not suppressed.
        /// Must be called within _lock.
        /// </summary>
        private void FlushAggregatedNotification(NotificationSettings settings)
        {
            // Caller must hold _lock. This method reads and clears _pendingEvents and the window
            // state.
            if (_pendingEvents.Count == 0)
            {
                return;
            }

            PruneOldTimestamps(settings);

            // Global limit. Example: with SuppressionThreshold = 3 and SuppressionWindowMinutes =
            // 60, a fourth flush within the hour is dropped. At the limit the pending batch is
            // thrown away, not held back, and per-setting cooldowns are left as they were.
            if (_recentNotificationTimestamps.Count >= settings.SuppressionThreshold)
            {
                Internals.Log?.Debug(
                    $"Notification suppressed: {_recentNotificationTimestamps.Count} notifications already sent within the last {settings.SuppressionWindowMinutes} min (threshold={settings.SuppressionThreshold})");
                _pendingEvents.Clear();
                _aggregationWindowStart = null;
                return;
            }

            // The timestamp and cooldowns below are recorded even if the toast itself failed to
            // show. That failure is only logged inside ShowAggregatedNotification.
            ShowAggregatedNotification(_pendingEvents);
            DateTime now = DateTime.UtcNow;
            _recentNotificationTimestamps.Add(now);
            PersistTimestamps();

            // Update per-setting cooldown timestamps
            foreach (var evt in _pendingEvents)
            {
                if (!string.IsNullOrEmpty(evt.SettingId))
                {
                    _perSettingLastNotified[evt.SettingId] = now;
                }
            }

            _pendingEvents.Clear();
            _aggregationWindowStart = null;
        }

        /// <summary>
        /// Removes timestamps outside the suppression window.
        /// </summary>
        private void PruneOldTimestamps(NotificationSettings settings)
        {
            // Example: with SuppressionWindowMinutes = 60, only timestamps from the last hour
            // count toward the threshold.
            DateTime cutoff = DateTime.UtcNow.AddMinutes(-settings.SuppressionWindowMinutes);
            _recentNotificationTimestamps.RemoveAll(ts => ts < cutoff);
        }

        /// <summary>
        /// Shows an aggregated toast notification for the given events.
        /// </summary>
        /// <param name="events">The events to aggregate into one notification.</param>
        private void ShowAggregatedNotification(List<AutoReapplyEvent> events)
        {
            if (events.Count == 0)
            {
                return;
            }

            // Prepare the notification content
            List<string> uniqueSettingIds = events
                .Where(e => !string.IsNullOrEmpty(e.SettingId))
                .Select(e => e.SettingId!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            int uniqueSettingsCount = uniqueSettingIds.Count;
            // Events without a SettingId still count. If none of them has an ID, the number of
            // events is shown instead.
            if (uniqueSettingsCount == 0)
            {
                uniqueSettingsCount = events.Count;
            }

            // Get setting name for single setting (show name with code)
            string settingNameWithCode = uniqueSettingIds.Count == 1
                ? SettingDisplayName.GetNameWithCode(uniqueSettingIds[0])
                : events[0].SettingName;

            bool profileEnforcementEnabled = Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled == true;
            bool acceptExternalChanges = Globals.GlobalSettingsManager?.GlobalSettings?.AcceptExternalChanges == true;

            string title;
            string body;
            // The wording follows the mode. Enforcement with external changes accepted uses the
            // external-changes text. Enforcement alone means the setting was reapplied. Without
            // enforcement, only drift is reported.
            if (profileEnforcementEnabled && acceptExternalChanges)
            {
                title = Resources.ExternalChanges_Notification_Title;
                body = uniqueSettingsCount == 1
                    ? string.Format(Resources.ExternalChanges_Notification_Body_Single, settingNameWithCode)
                    : string.Format(Resources.ExternalChanges_Notification_Body_Multiple, uniqueSettingsCount);
            }
            else if (profileEnforcementEnabled)
            {
                title = Resources.AutoReapply_Notification_Aggregated_Title;
                body = uniqueSettingsCount == 1
                    ? string.Format(Resources.AutoReapply_Notification_Aggregated_Body_Single, settingNameWithCode)
                    : string.Format(Resources.AutoReapply_Notification_Aggregated_Body_Multiple, uniqueSettingsCount);
            }
            else
            {
                title = Resources.AutoReapply_Notification_DriftDetected_Title;
                body = uniqueSettingsCount == 1
                    ? string.Format(Resources.AutoReapply_Notification_DriftDetected_Body_Single, settingNameWithCode)
                    : string.Format(Resources.AutoReapply_Notification_DriftDetected_Body_Multiple, uniqueSettingsCount);
            }

            // Show toast notification directly using Windows Toast
            try
            {
                // This must stay ";"-joined to match what subscribers of OnNotificationActivated
                // expect.
                new ToastContentBuilder()
                    .AddArgument("settingCodes", string.Join(";", uniqueSettingIds))
                    .AddText(title)
                    .AddText(body)
                    .Show();
            }
            catch (Exception toastEx)
            {
                Internals.Log?.Debug($"Failed to show toast notification: {toastEx.Message}");
            }

            // Log the notification
            Internals.Log?.Debug(
                $"Auto-reapply aggregated notification ({events.Count} event(s), " +
                $"{uniqueSettingsCount} unique setting(s)): {title} - {body}");
        }

        /// <summary>
        /// Marks all current events as shown without displaying notifications.
        /// Used when application starts to avoid showing old events.
        /// </summary>
        private void MarkAllNewEventsAsShown()
        {
            try
            {
                // Used only from the constructor and while notifications are off. Errors are
                // logged and swallowed, so construction never fails on a bad event store.
                List<AutoReapplyEvent> allNewEvents = _eventReader.GetNewEvents();
                if (allNewEvents.Count > 0)
                {
                    _eventReader.MarkEventsAsShown(allNewEvents.Select(e => e.EventId).ToList());
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug($"Error marking events as shown: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets all auto-reapply events.
        /// </summary>
        /// <returns>List of all auto-reapply events.</returns>
        public List<AutoReapplyEvent> GetAllEvents()
        {
            return _eventReader.ReadAllEvents();
        }

        /// <summary>
        /// Clears the history of shown events.
        /// </summary>
        public void ClearShownEventsHistory()
        {
            _eventReader.ClearShownEvents();
        }

        /// <summary>
        /// Determines if an auto-reapply event is a hybrid mode suppression notification (not an actual re-application).
        /// These events have ErrorMessage starting with "Hybrid Mode:" and Reapplied = false.
        /// </summary>
        private static bool IsHybridModeSuppressionEvent(AutoReapplyEvent evt)
        {
            // These events are recognised only by the "Hybrid Mode:" prefix of ErrorMessage,
            // matched without regard to case, and only when Reapplied is false. Changing that text
            // on the producing side turns them into normal aggregated events.
            return !evt.Reapplied && !string.IsNullOrEmpty(evt.ErrorMessage) &&
                   evt.ErrorMessage.StartsWith("Hybrid Mode:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines if an auto-reapply event is a Defender Tamper Protection suppression notification
        /// (not an actual re-application).
        /// These events have ErrorMessage starting with "Defender Tamper Protection:" and Reapplied = false.
        /// </summary>
        private static bool IsTamperProtectionSuppressionEvent(AutoReapplyEvent evt)
        {
            // Same rule as above, with the "Defender Tamper Protection:" prefix.
            return !evt.Reapplied && !string.IsNullOrEmpty(evt.ErrorMessage) &&
                   evt.ErrorMessage.StartsWith("Defender Tamper Protection:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows a specific notification for a hybrid mode suppression event.
        /// </summary>
        private void ShowHybridModeSuppressionNotification(AutoReapplyEvent evt)
        {
            string settingId = evt.SettingId ?? string.Empty;
            NotificationSettings settings = GetNotificationSettings();
            TimeSpan cooldown = TimeSpan.FromMinutes(settings.PerSettingCooldownMinutes);

            // Suppression toasts use their own dictionary but the same PerSettingCooldownMinutes.
            // An empty setting ID is never under cooldown, so such events toast every time. These
            // timestamps live only in memory and reset on restart.
            if (!string.IsNullOrEmpty(settingId) && _recentSuppressionNotifications.TryGetValue(settingId, out DateTime lastShown))
            {
                if (DateTime.UtcNow - lastShown < cooldown)
                {
                    Internals.Log?.Debug(
                        $"Hybrid Mode suppression notification for {settingId} suppressed (cooldown active, last shown {lastShown:u})");
                    return;
                }
            }

            string title = Resources.HybridMode_Notification_Title;
            string body = string.Format(Resources.HybridMode_Notification_Body, evt.SettingName);

            // Show toast notification
            try
            {
                new ToastContentBuilder()
                    .AddArgument("settingCodes", settingId)
                    .AddText(title)
                    .AddText(body)
                    .Show();
            }
            catch (Exception toastEx)
            {
                Internals.Log?.Debug($"Failed to show Hybrid Mode suppression notification: {toastEx.Message}");
            }

            // Update per-setting cooldown timestamp
            if (!string.IsNullOrEmpty(settingId))
            {
                // The timestamp is recorded even when the toast failed, so a failing toast is not
                // retried until the cooldown ends.
                _recentSuppressionNotifications[settingId] = DateTime.UtcNow;
            }

            Internals.Log?.Debug(
                $"Hybrid Mode suppression notification for setting {evt.SettingId}: {title} - {body}");
        }

        /// <summary>
        /// Shows a specific notification for a Defender Tamper Protection suppression event.
        /// </summary>
        private void ShowTamperProtectionSuppressionNotification(AutoReapplyEvent evt)
        {
            string settingId = evt.SettingId ?? string.Empty;
            NotificationSettings settings = GetNotificationSettings();
            TimeSpan cooldown = TimeSpan.FromMinutes(settings.PerSettingCooldownMinutes);

            // Shares _recentSuppressionNotifications with hybrid-mode toasts. A recent toast of
            // either kind holds back the other kind for the same setting.
            if (!string.IsNullOrEmpty(settingId) && _recentSuppressionNotifications.TryGetValue(settingId, out DateTime lastShown))
            {
                if (DateTime.UtcNow - lastShown < cooldown)
                {
                    Internals.Log?.Debug(
                        $"Tamper Protection suppression notification for {settingId} suppressed (cooldown active, last shown {lastShown:u})");
                    return;
                }
            }

            string title = Resources.TamperProtection_Notification_Title;
            string body = string.Format(Resources.TamperProtection_Notification_Body, evt.SettingName);

            // Show toast notification
            try
            {
                new ToastContentBuilder()
                    .AddArgument("settingCodes", settingId)
                    .AddText(title)
                    .AddText(body)
                    .Show();
            }
            catch (Exception toastEx)
            {
                Internals.Log?.Debug($"Failed to show Tamper Protection suppression notification: {toastEx.Message}");
            }

            // Update per-setting cooldown timestamp
            if (!string.IsNullOrEmpty(settingId))
            {
                _recentSuppressionNotifications[settingId] = DateTime.UtcNow;
            }

            Internals.Log?.Debug(
                $"Tamper Protection suppression notification for setting {evt.SettingId}: {title} - {body}");
        }

        /// <summary>
        /// Checks if a setting is suppressed by hybrid mode. Accounts for connector-specific suppression keys.
        /// </summary>
        private static bool IsSettingHybridSuppressed(string settingId, HashSet<string>? suppressedIds)
        {
            if (suppressedIds == null || string.IsNullOrEmpty(settingId))
            {
                return false;
            }

            // Direct match
            if (suppressedIds.Contains(settingId))
            {
                return true;
            }

            // Check for connector-specific keys: "SettingID|..."
            string prefix = settingId + "|";
            // This is a linear scan over all suppressed keys for each call, once the direct lookup
            // has missed.
            foreach (var suppressed in suppressedIds)
            {
                if (suppressed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if a setting is in cooldown and should be skipped.
        /// </summary>
        private bool IsSettingInCooldown(string settingId, TimeSpan cooldown, DateTime now)
        {
            // A zero or negative cooldown means no per-setting cooldown at all.
            if (string.IsNullOrEmpty(settingId) || cooldown <= TimeSpan.Zero) return false;

            if (_perSettingLastNotified.TryGetValue(settingId, out DateTime lastNotified))
            {
                // The comparison is strict. A setting becomes eligible again exactly when the full
                // cooldown has passed.
                if (now - lastNotified < cooldown)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads persisted notification timestamps from user settings.
        /// </summary>
        private void LoadPersistedTimestamps()
        {
            try
            {
                NotificationSettings settings = GetNotificationSettings();
                // When persistence is off, the global limit starts empty on every launch.
                if (!settings.PersistNotificationHistory) return;

                var timestamps = AppConfig.UserSettingsManager?.UserSettings?.NotificationHistoryTimestamps;
                if (timestamps == null || timestamps.Count == 0) return;

                // Only timestamps still inside the current suppression window are restored.
                // Changing SuppressionWindowMinutes between runs changes how many of them survive.
                DateTime cutoff = DateTime.UtcNow.AddMinutes(-settings.SuppressionWindowMinutes);
                lock (_lock)
                {
                    foreach (var ts in timestamps)
                    {
                        if (ts >= cutoff)
                        {
                            _recentNotificationTimestamps.Add(ts);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug($"Failed to load persisted notification timestamps: {ex.Message}");
            }
        }

        /// <summary>
        /// Persists notification timestamps to user settings.
        /// </summary>
        private void PersistTimestamps()
        {
            try
            {
                NotificationSettings settings = GetNotificationSettings();
                if (!settings.PersistNotificationHistory) return;

                var userSettings = AppConfig.UserSettingsManager?.UserSettings;
                if (userSettings == null) return;

                // A copy is stored so later changes to the in-memory list do not reach user
                // settings until the next save. The saved list is not pruned before saving, but
                // old entries are filtered out again on load.
                userSettings.NotificationHistoryTimestamps = new List<DateTime>(_recentNotificationTimestamps);
                // This saves the user settings on every shown aggregated toast. Failures are
                // logged and do not stop the notification flow.
                AppConfig.UserSettingsManager?.Save(null, null);
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug($"Failed to persist notification timestamps: {ex.Message}");
            }
        }
    }
}
