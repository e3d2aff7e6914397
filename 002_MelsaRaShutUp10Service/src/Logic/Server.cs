/*
 * Runs the service's side of a named-pipe channel: a loop thread accepts one client message per
 * connection, answers three kinds of query without locking, and dispatches every other action
 * under ProcessingLock. Those actions lead to registry writes, global-settings updates,
 * configuration reloads and long-running jobs. Global settings are loaded, migrated and merged
 * with a pending enforcement journal at start and on every reload. The AutoReapplyManager is given
 * expected setting states before registry writes and is restarted around reloads. Replies go out
 * before logging and auto-reapply registration, which run in a background task, and Stop joins
 * both worker threads with a timeout before releasing the manager, token source and logger.
 */
using MelsaRa.License.SharedLib.Data;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.Service.Lib.Jobs;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using MelsaRa.ShutUp10.Service.Lib.Messaging;
using MelsaRa.ShutUp10.Service.Lib.Pipe;
using MelsaRa.ShutUp10.Service.Lib.Properties;
using MelsaRa.ShutUp10.Service.Logic.AutoReapply;
using MelsaRa.ShutUp10.Service.Security;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.ShutUp10.Service.Logic
{
    /// <summary>
    /// Represents a server instance.
    /// </summary>
    internal class Server
    {
        /// <summary>
        /// Registry change and diagnostics log passed to RegSettings, to each AutoReapplyManager
        /// the server creates and to the job manager's static hook; it is disposed as the last step
        /// of Stop.
        /// </summary>
        private readonly RegistryChangeLogger Logger = new();

        /// <summary>
        /// Built in the constructor around the same Logger and initialized in Start; the SetEnabled
        /// and ResetToFactory handlers write through it, and every AutoReapplyManager created here
        /// receives it.
        /// </summary>
        private readonly RegSettings RegSettings;

        /// <summary>
        /// Held while any message other than the Hello, job-status and capability queries is
        /// handled. Every configuration reload in this class is reached from inside it, so the lock
        /// order is ProcessingLock first, then _configReloadLock.
        /// </summary>
        private readonly object ProcessingLock = new();
        /// <summary>
        /// Configuration reload lock to prevent race conditions during concurrent reloads and enforcement changes
        /// </summary>
        private readonly object _configReloadLock = new();
        /// <summary>
        /// Runs the Start* long operations (restore point, app removal, folder erase); TryStartJob
        /// returns a job ID or null, which the handlers turn into the reply "Busy", and
        /// GetJobStatus queries read it without taking the processing lock.
        /// </summary>
        private readonly LongOperationJobManager _jobManager = new(600000);
        /// <summary>
        /// Loop thread running ReceiveAndProcessMessages; Stop joins it with a timeout and then
        /// clears the reference.
        /// </summary>
        private Thread? ServerThread;
        /// <summary>
        /// Background thread that starts the auto-reapply manager so Start returns without waiting
        /// for it; Stop joins it before the manager is disposed.
        /// </summary>
        private Thread? _enforcementInitThread;
        /// <summary>
        /// Cleared by Stop and read by both worker threads; volatile, so each thread sees the
        /// change without taking a lock.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Created in Start before the loop thread starts, because the loop takes its token once on
        /// entry; cancelled in Stop to interrupt the pipe receive, which takes that token, and the
        /// backoff wait.
        /// </summary>
        private CancellationTokenSource? _shutdownCts;

        /// <summary>
        /// Manager for auto-reapplying settings that Windows Update has reverted
        /// </summary>
        private volatile AutoReapply.AutoReapplyManager? _autoReapplyManager;

        /// <summary>
        /// Set after the first failed save in PersistEnforcedSettings and cleared by the next
        /// successful one, so a run of failures writes a single diagnostic entry.
        /// </summary>
        private bool _persistFailureLogged;

        /// <summary>
        /// Initializes a server instance.
        /// </summary>
        public Server()
        {
            // Field initializers have already run at this point, so Logger is non-null when it is
            // passed in.
            RegSettings = new RegSettings(Logger);
            // DiagnosticsLogger is static: assigning it here routes the job manager's errors to
            // this server's Logger, and a Server constructed later would replace it.
            LongOperationJobManager.DiagnosticsLogger = (message, exception) => Logger?.LogDiagnosticError(message, exception);
        }

        /// <summary>
        /// Starts the server.
        /// </summary>
        public void Start()
        {
            Log?.Debug("Starting server");
            // The registry layer is initialized before the global settings are loaded and before
            // anything is enforced.
            RegSettings.Init();

            // _autoReapplyManager is still null here, so a journal merge during start only edits
            // the persisted snapshot and clears no expected states.
            LoadGlobalSettings();
            // LoggingEnabled comes from the loaded and migrated settings and is set before the
            // service-start entry is written.
            Logger.LoggingEnabled = Globals.GlobalSettingsManager.GlobalSettings.RegistryChangeLoggingEnabled;
            Logger.LogServiceStart();
            // If construction throws, the field stays null and the server runs without
            // enforcement; the next successful configuration reload creates a manager.
            try
            {
                _autoReapplyManager = new AutoReapplyManager(RegSettings, Logger);
            }
            catch (Exception ex)
            {
                Log?.Error(ex, "Failed to create auto-reapply manager - automatic protection is inactive");
                Logger?.LogDiagnosticError("Failed to create auto-reapply manager - automatic protection is inactive", ex);
            }

            // The running flag and the token source must both exist before the loop thread starts,
            // because its loop tests _isRunning and takes the token once when it begins.
            _isRunning = true;
            _shutdownCts = new CancellationTokenSource();
            ServerThread = new Thread(ReceiveAndProcessMessages);
            ServerThread.Start();

            // Start the auto-reapply manager on a dedicated thread so the global
            // enforcement initialization stays independent from the message loop.
            _enforcementInitThread = new Thread(RunEnforcementInitialization)
            {
                IsBackground = true,
                Name = "MIREVIK-EnforcementInit"
            };
            _enforcementInitThread.Start();
        }

        /// <summary>
        /// Loads the global settings, saves them once if MigrateObsoleteValues changed anything,
        /// and then merges the pending enforcement journal; it runs at start and inside every
        /// configuration reload.
        /// </summary>
        private void LoadGlobalSettings()
        {
            Globals.GlobalSettingsManager.Load();

            // MigrateObsoleteValues reports whether it changed anything, and only in that case is
            // the file rewritten.
            if (Globals.GlobalSettingsManager.GlobalSettings.MigrateObsoleteValues())
            {
                // A failed save is logged but not retried, and the migrated values remain in
                // memory only.
                bool migrationSaved = Globals.GlobalSettingsManager.Save();
                Log?.Debug("Migrated obsolete global settings values (saved: {0})", migrationSaved);
                if (!migrationSaved)
                {
                    Logger?.LogDiagnosticError("Obsolete global settings values were migrated in memory but could not be saved.",
                        Globals.GlobalSettingsManager.LastSaveError);
                }
            }

            // Merged last, so journal entries are applied to the settings object that was just
            // loaded and migrated.
            MergePendingEnforcementJournal();
        }

        /// <summary>
        /// ShutUp10.exe applied direct-mode changes to the execution layers itself
        /// (with UAC) while the service was down and journaled the expected states. Merge
        /// them into the service-owned snapshot - the service's recurring-config listener
        /// only reacts to changes that happen while the service runs. The journal is only
        /// deleted after a successful persist; it is bounded, so entries written between
        /// read and delete are not lost.
        /// </summary>
        private void MergePendingEnforcementJournal()
        {
            // Nothing is merged when the journal cannot be read; readStamp marks what was read, so
            // that only those entries are removed later.
            if (!PendingEnforcementJournal.TryRead(out var pending, out long readStamp))
                return;

            var globalSettings = Globals.GlobalSettingsManager.GlobalSettings;
            // Keyed case-insensitively by canonical setting ID, so two journal keys that resolve
            // to the same setting leave one entry.
            var toPersist = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in pending)
            {
                // The resolved setting's ID, not the journal key, is used from here on, so the
                // snapshot and the expected states stay keyed by canonical ID.
                var setting = Globals.SettingCollection?.ResolveById(kvp.Key);
                if (setting == null)
                    continue; // unknown ID (e.g., after a definitions update) - ignored safely
                // A true or false value records an expected state to persist, while null means the
                // setting is no longer enforced. Example: journal {A: true, B: null, Z: false}
                // with Z unknown gives toPersist {A: true}, removes B's snapshot entry and skips
                // Z.
                if (kvp.Value.HasValue)
                    toPersist[setting.ID] = kvp.Value.Value;
                else
                {
                    // The removal edits the in-memory snapshot directly; the Save inside
                    // PersistEnforcedSettings below writes it out, even when toPersist is empty.
                    globalSettings.EnforcedSettings.RemoveAll(e =>
                        string.Equals(e.ID, setting.ID, StringComparison.OrdinalIgnoreCase));
                    // Otherwise the reload falls back to the old expected state and keeps enforcing it.
                    _autoReapplyManager?.ClearExpectedStates(setting.ID);
                }
            }

            // A failed persist keeps the journal, so the same entries are merged again on the next
            // start or reload.
            if (PersistEnforcedSettings(toPersist))
            {
                PendingEnforcementJournal.RemoveMerged(readStamp);
                // The count covers all journal entries that were read, including unknown IDs that
                // were skipped.
                Log?.Debug("Merged {0} pending direct-mode setting change(s) into the enforcement snapshot", pending.Count);
            }
        }

        /// <summary>
        /// Entry point of the enforcement-init thread. The running flag is tested before and after
        /// Start, so a Stop that begins meanwhile either prevents the start or has the manager
        /// stopped again; any exception is logged and ends the thread.
        /// </summary>
        private void RunEnforcementInitialization()
        {
            try
            {
                if (!_isRunning)
                    return;

                _autoReapplyManager?.Start();
                Log?.Debug("Auto-reapply manager started for premium edition");
                if (!_isRunning)
                    _autoReapplyManager?.Stop();
            }
            catch (Exception ex)
            {
                Log?.Debug(ex, "Failed to start auto-reapply manager");
            }
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Stop()
        {
            Log?.Debug("Stopping server");

            // Log service stop
            Logger?.LogServiceStop();

            // Cleared first so that the loop thread and the enforcement-init thread see the stop
            // before any resource is released.
            _isRunning = false;

            // Join the enforcement-init thread BEFORE disposing the auto-reapply manager,
            // so the thread cannot observe partial disposal or call Start() on a manager
            // we are about to dispose.
            var initThread = _enforcementInitThread;
            if (initThread is { IsAlive: true })
            {
                if (!initThread.Join(Lib.Config.ServiceStopThreadJoinTimeoutMs))
                {
                    Log?.Debug("Enforcement-init thread did not exit within {0}ms timeout - proceeding with shutdown", Lib.Config.ServiceStopThreadJoinTimeoutMs);
                }
            }
            _enforcementInitThread = null;

            // Stop auto-reapply manager to cleanup monitoring threads and timers
            try
            {
                // Stop comes before Dispose. The field is then nulled, so later readers such as
                // the deferred background work skip the manager.
                _autoReapplyManager?.Stop();
                _autoReapplyManager?.Dispose();
                _autoReapplyManager = null;
                Log?.Debug("Auto-reapply manager stopped");
            }
            catch (Exception ex)
            {
                Log?.Debug(ex, "Error stopping auto-reapply manager");
            }

            try
            {
                // Cancelling wakes the loop thread's pipe receive and its backoff wait, both of
                // which use this token.
                _shutdownCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed - ignore
            }

            // Join the server thread so the pipe can be released before the process
            // exits, while keeping a timeout so the service can still stop promptly.
            var serverThread = ServerThread;
            if (serverThread is { IsAlive: true })
            {
                if (!serverThread.Join(Lib.Config.ServiceStopThreadJoinTimeoutMs))
                {
                    Log?.Debug("Server thread did not exit within {0}ms timeout - proceeding with shutdown", Lib.Config.ServiceStopThreadJoinTimeoutMs);
                }
            }
            ServerThread = null;
            _shutdownCts?.Dispose();
            _shutdownCts = null;

            // Logger goes last so that the stop steps above can still write to it.
            Logger?.Dispose();
        }

        /// <summary>
        /// Switches automatic protection. The new value is saved first and then activated by a full
        /// configuration reload. If saving fails, the in-memory value is restored; if the reload
        /// fails, the old value is restored and saved again. The result is true only when both the
        /// save and the reload succeed.
        /// </summary>
        private bool SetProfileEnforcementState(bool enable)
        {
            var manager = Globals.GlobalSettingsManager;
            var previous = manager.GlobalSettings.ProfileEnforcementEnabled;

            manager.GlobalSettings.ProfileEnforcementEnabled = enable;
            // The save has to come before the reload, because the reload calls
            // GlobalSettingsManager.Load again through LoadGlobalSettings.
            if (!manager.Save())
            {
                manager.GlobalSettings.ProfileEnforcementEnabled = previous;
                Log?.Error("AP-11: Automatic protection could not be changed to {0}: persisting the global settings failed. Nothing was changed.", enable);
                Logger?.LogDiagnosticError(
                    $"AP-11: Automatic protection could not be changed to {enable}: persisting the global settings file failed. Nothing was changed.",
                    manager.LastSaveError);
                return false;
            }

            if (!ReloadConfigurationAndEnforcement())
            {
                // AP-13: the new state was persisted but could not be activated
                // (reload/watcher setup failure) - roll back so the persisted file,
                // the reported state and the live enforcement stay consistent.
                manager.GlobalSettings.ProfileEnforcementEnabled = previous;
                // This rollback save can also fail: the in-memory value is then the previous one
                // while the file may still hold the new one, and both outcomes are logged.
                if (!manager.Save())
                {
                    Log?.Error("AP-13: Automatic protection rollback to {0} could not be persisted - the global settings file may now disagree with the reported state.", previous);
                    Logger?.LogDiagnosticError(
                        $"AP-13: Automatic protection rollback to {previous} could not be persisted - the global settings file may now disagree with the reported state.",
                        manager.LastSaveError);
                }
                Log?.Error("AP-12: Automatic protection could not be changed to {0}: the configuration reload failed. The previous state was restored.", enable);
                Logger?.LogDiagnosticError(
                    $"AP-12: Automatic protection could not be changed to {enable}: the configuration reload failed. The previous state was restored.",
                    null);
                return false;
            }

            // Logged only after the change is both saved and active.
            Logger?.LogProfileEnforcementChange(enable);
            return true;
        }

        /// <summary>
        /// Stops the auto-reapply manager, reinitializes the setting collection without cached
        /// data, and reloads global settings, including migration and the journal merge. It then
        /// restarts the manager, or creates and starts one if none exists yet. Any exception makes
        /// it return false, and the manager may then remain stopped.
        /// </summary>
        private bool ReloadConfigurationAndEnforcement()
        {
            // Reloads are serialized with one another; every caller in this class already holds
            // ProcessingLock.
            lock (_configReloadLock)
            {
                try
                {
                    Log?.Debug("Starting configuration reload");

                    // Stop enforcement components before reload
                    if (_autoReapplyManager != null)
                    {
                        Log?.Debug("Stopping auto-reapply manager for configuration reload");
                        _autoReapplyManager.Stop();
                    }

                    // Reload configuration with ignoreCachedData=true to get fresh settings
                    Globals.SettingCollection?.Init(true);

                    // During a reload the manager exists but is stopped, so journal entries with a
                    // null value also clear its expected states here.
                    LoadGlobalSettings();

                    // Restart the auto-reapply manager
                    if (_autoReapplyManager != null)
                    {
                        Log?.Debug("Restarting auto-reapply manager after configuration reload");
                        _autoReapplyManager.Start();
                    }
                    else
                    {
                        // If manager wasn't initialized, try to initialize it now
                        Log?.Debug("Initializing auto-reapply manager after configuration reload");
                        // Covers a manager whose construction failed in Start; the field is
                        // assigned only after the constructor succeeds.
                        _autoReapplyManager = new AutoReapplyManager(RegSettings, Logger);
                        _autoReapplyManager.Start();
                    }

                    Log?.Debug("Configuration reload completed successfully");
                    Logger?.LogConfigurationReload();
                    return true;
                }
                catch (Exception ex)
                {
                    Log?.Error(ex, "Failed to reload configuration - enforcement watchers may not be active");
                    Logger?.LogDiagnosticError("Failed to reload configuration - enforcement watchers may not be active", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Single-entry form of PersistEnforcedSettings that returns its save result.
        /// </summary>
        private bool PersistEnforcedSetting(string id, bool value)
        {
            var settingsToPersist = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
            {
                [id] = value
            };

            return PersistEnforcedSettings(settingsToPersist);
        }

        /// <summary>
        /// Upserts each entry into GlobalSettings.EnforcedSettings, matching IDs
        /// case-insensitively: an existing entry's value is overwritten and a new ID is appended.
        /// It then saves the whole file once. Returns false when the settings are missing, the save
        /// fails or anything throws.
        /// </summary>
        private bool PersistEnforcedSettings(Dictionary<string, bool> settingsToPersist)
        {
            try
            {
                var settings = Globals.GlobalSettingsManager?.GlobalSettings;
                if (settings == null)
                    return false;

                foreach (var settingToPersist in settingsToPersist)
                {
                    // Find returns the first match only, so an ID that differs only by case
                    // updates that entry instead of adding another.
                    var existing = settings.EnforcedSettings.Find(e => string.Equals(e.ID, settingToPersist.Key, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        existing.Value = settingToPersist.Value;
                    }
                    else
                    {
                        settings.EnforcedSettings.Add(new EnforcedSettingEntry
                        {
                            ID = settingToPersist.Key,
                            Value = settingToPersist.Value
                        });
                    }
                }

                // An empty dictionary still reaches this save, and the journal merge relies on
                // that to write out its removals.
                var saved = Globals.GlobalSettingsManager?.Save() == true;
                if (!saved)
                {
                    // The enforcement runtime intent would otherwise silently stop
                    // surviving a service restart. Log once per failure burst -
                    // recurring enforcement would otherwise flood the log.
                    if (!_persistFailureLogged)
                    {
                        _persistFailureLogged = true;
                        Logger?.LogDiagnosticError(
                            "The enforcement snapshot could not be persisted to the global settings file - expected setting states will not survive a service restart. Further failures of this kind are not logged until a persist succeeds again.",
                            Globals.GlobalSettingsManager?.LastSaveError);
                    }
                }
                else
                {
                    // A successful save re-arms the one-time failure log.
                    _persistFailureLogged = false;
                }
                return saved;
            }
            catch (Exception ex)
            {
                Log?.Debug("Failed to persist enforcement snapshot batch: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Parses a batch of "ID=bool" entries separated by '|', persists them with one save and
        /// then runs one configuration reload. Entries without an ID or a value, and values
        /// rejected by bool.TryParse, are skipped, and a later duplicate ID (compared
        /// case-insensitively) overwrites an earlier one. Example: "A=True|B=false|=True|C=|D=yes"
        /// keeps A=true and B=false. Returns false when nothing valid remains, or when the persist
        /// or the reload fails.
        /// </summary>
        private bool PersistEnforcedSettingsPayload(string payload)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(payload))
                    return false;

                var settingsToPersist = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in payload.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var separatorIndex = entry.IndexOf('=');
                    // separatorIndex <= 0 covers both a missing '=' (IndexOf gives -1) and an
                    // empty ID, and the upper bound rejects an empty value.
                    if (separatorIndex <= 0 || separatorIndex >= entry.Length - 1)
                        continue;

                    var id = entry[..separatorIndex];
                    if (bool.TryParse(entry[(separatorIndex + 1)..], out var value))
                        settingsToPersist[id] = value;
                }

                if (settingsToPersist.Count == 0)
                    return false;

                // Persist batch to memory first, then save ONCE,
                // then reload configuration once.
                if (!PersistEnforcedSettings(settingsToPersist))
                    return false;

                return ReloadConfigurationAndEnforcement();
            }
            catch (Exception ex)
            {
                Log?.Debug("Failed to persist enforcement snapshot payload: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes every snapshot entry for the ID, compared case-insensitively, and saves;
        /// exceptions are logged at debug level.
        /// </summary>
        private void RemoveEnforcedSetting(string id)
        {
            try
            {
                var settings = Globals.GlobalSettingsManager?.GlobalSettings;
                if (settings == null)
                    return;

                settings.EnforcedSettings.RemoveAll(e => string.Equals(e.ID, id, StringComparison.OrdinalIgnoreCase));
                Globals.GlobalSettingsManager?.Save();
            }
            catch (Exception ex)
            {
                Log?.Debug("Failed to remove enforcement snapshot for {0}: {1}", id, ex.Message);
            }
        }

        /// <summary>
        /// Applies a pipe-supplied notification configuration payload. All fields are
        /// validated before anything is changed; on a validation failure the in-memory
        /// configuration and the persisted global settings file are not modified.
        ///
        /// Payload format (pipe-separated):
        /// "Enabled|Interval|Threshold|Window[|PersistHistory[|Cooldown]]" where Enabled
        /// and PersistHistory are "True"/"False" and the integers are parsed with the
        /// invariant culture. PersistHistory defaults to true and Cooldown to 60 minutes
        /// when omitted.
        /// </summary>
        private bool ApplyNotificationSettingsPayload(string payload)
        {
            try
            {
                if (string.IsNullOrEmpty(payload)) return false;
                var parts = payload.Split('|');
                // Four to six fields are accepted: "True|30|5|10" gives history on and a 60-minute
                // cooldown, "True|30|5|10|False|15" sets both explicitly, and seven fields are
                // rejected.
                if (parts.Length < 4 || parts.Length > 6) return false;

                if (!bool.TryParse(parts[0], out var enabled)) return false;

                // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "-5"
                // parses and is then rejected by the lower bound of 1.
                if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var interval) || interval < 1)
                    return false;

                if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var threshold) || threshold < 1)
                    return false;

                if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var window) || window < 1)
                    return false;

                var persistHistory = true;
                // bool.TryParse ignores case, so "false" is accepted as well as "False".
                if (parts.Length >= 5 && !bool.TryParse(parts[4], out persistHistory))
                    return false;

                var cooldown = 60;
                if (parts.Length >= 6)
                {
                    if (!int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out cooldown) || cooldown < 1)
                        return false;
                }

                var settings = Globals.GlobalSettingsManager?.GlobalSettings?.NotificationSettings;
                if (settings == null) return false;

                settings.Enabled = enabled;
                settings.AggregationIntervalSeconds = interval;
                settings.SuppressionThreshold = threshold;
                settings.SuppressionWindowMinutes = window;
                settings.PersistNotificationHistory = persistHistory;
                settings.PerSettingCooldownMinutes = cooldown;

                // The reply is the save result; if the save fails, the new values stay in memory.
                return Globals.GlobalSettingsManager!.Save();
            }
            catch (Exception ex)
            {
                Log?.Debug("Failed to apply notification settings: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Changes the accept-outside-changes flag, restoring the in-memory value when the save
        /// fails. Only a switch from on to off runs a configuration reload, and if that reload
        /// fails the flag is set back to on and saved again. Example: previous true with accept
        /// false reloads, while previous false with accept false returns true at once.
        /// </summary>
        private bool SetAcceptExternalChangesState(bool accept)
        {
            var manager = Globals.GlobalSettingsManager;
            var previous = manager.GlobalSettings.AcceptExternalChanges;

            manager.GlobalSettings.AcceptExternalChanges = accept;
            if (!manager.Save())
            {
                // The setting must not appear changed when it could not be persisted
                // (mirrors SetProfileEnforcementState).
                manager.GlobalSettings.AcceptExternalChanges = previous;
                Logger?.LogDiagnosticError(
                    $"Accepting outside changes could not be changed to {accept}: persisting the global settings file failed. Nothing was changed.",
                    manager.LastSaveError);
                return false;
            }

            // Turning "accept" ON only affects the detection logic - no reload needed.
            // Turning it OFF requires the same reload as SetProfileEnforcementState.
            if (accept || previous == accept)
                return true;

            if (!ReloadConfigurationAndEnforcement())
            {
                manager.GlobalSettings.AcceptExternalChanges = previous;
                if (!manager.Save())
                {
                    Logger?.LogDiagnosticError(
                        "Accepting outside changes: the rollback after a failed reload could not be persisted.",
                        manager.LastSaveError);
                }
                Logger?.LogDiagnosticError(
                    "Accepting outside changes could not be switched off: the configuration reload failed. The previous state was restored.",
                    null);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses "mode|delaySeconds". The mode must be a defined EnforcementMode other than Smart,
        /// and the delay must lie between 1 and 86400 seconds (one day). Both values are assigned
        /// and saved together, a successful save is followed by a configuration reload, and the
        /// reply is the save result.
        /// </summary>
        private bool ApplyEnforcementModePayload(string payload)
        {
            try
            {
                if (string.IsNullOrEmpty(payload))
                    return false;

                var parts = payload.Split('|');
                // Exactly two fields are required, so a payload with one or three parts is
                // rejected.
                if (parts.Length != 2)
                    return false;

                if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var modeValue))
                    return false;
                // IsDefined rejects integers outside the enum, so an arbitrary number cannot be
                // stored as a mode.
                if (!Enum.IsDefined(typeof(EnforcementMode), modeValue))
                    return false;
                if (modeValue == (int)EnforcementMode.Smart)
                {
                    // Smart was retired.
                    Log?.Debug("Rejected the retired Smart enforcement mode in a SetEnforcementMode payload");
                    return false;
                }

                if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var delaySeconds))
                    return false;
                // For example, a delay of 0 or 90000 is rejected here even after the mode was
                // accepted.
                if (delaySeconds < 1 || delaySeconds > 86400)
                    return false;

                var settings = Globals.GlobalSettingsManager?.GlobalSettings;
                if (settings == null)
                    return false;

                settings.ProfileEnforcementMode = (EnforcementMode)modeValue;
                settings.SmartEnforcementDelaySeconds = delaySeconds;

                var saved = Globals.GlobalSettingsManager.Save();
                if (saved)
                    ReloadConfigurationAndEnforcement();

                return saved;
            }
            catch (Exception ex)
            {
                Log?.Debug(ex, "Failed to apply enforcement mode payload: {0}", payload);
                return false;
            }
        }

        /// <summary>
        /// Applies the 10 persisted fields of the service-owned GlobalSettings.UpdateCheck
        /// snapshot, transmitted as one pipe-separated payload so the update state is
        /// durable before the client reports success. All fields are parsed before any
        /// assignment, so a malformed payload mutates nothing.
        /// Fields:
        /// DoCheckOnline|VersionChecked|IsUpdateAvailable|IgnoreThisUpdate|
        /// IgnoreAllUpdates|IsMajorUpdate|IsCriticalUpdate|NewVersionAvailable|
        /// TimeStampLastCheck(UTC ticks or null)|NewName(or null)
        /// </summary>
        private bool ApplyUpdateCheckPayload(string payload)
        {
            try
            {
                if (string.IsNullOrEmpty(payload))
                    return false;

                var parts = payload.Split('|');
                if (parts.Length != 10)
                    return false;

                if (!bool.TryParse(parts[0], out var doCheckOnline)) return false;
                // The text "null", compared ignoring case, becomes a null string; any other text
                // is stored as sent.
                var versionChecked = string.Equals(parts[1], "null", StringComparison.OrdinalIgnoreCase) ? null : parts[1];
                if (!bool.TryParse(parts[2], out var isUpdateAvailable)) return false;
                if (!bool.TryParse(parts[3], out var ignoreThisUpdate)) return false;
                if (!bool.TryParse(parts[4], out var ignoreAllUpdates)) return false;
                if (!bool.TryParse(parts[5], out var isMajorUpdate)) return false;
                if (!bool.TryParse(parts[6], out var isCriticalUpdate)) return false;
                var newVersionAvailable = string.Equals(parts[7], "null", StringComparison.OrdinalIgnoreCase) ? null : parts[7];

                DateTime? timeStampLastCheck = null;
                if (!string.Equals(parts[8], "null", StringComparison.OrdinalIgnoreCase))
                {
                    // NumberStyles.None accepts digits only, so a sign, spaces or separators fail
                    // to parse. A tick count above DateTime.MaxValue.Ticks makes the DateTime
                    // constructor throw, and the catch below turns that into false before any
                    // field is assigned.
                    if (!long.TryParse(parts[8], NumberStyles.None, CultureInfo.InvariantCulture, out var ticks) || ticks < 0)
                        return false;
                    // The ticks are interpreted as UTC, as sent.
                    timeStampLastCheck = new DateTime(ticks, DateTimeKind.Utc);
                }

                var newName = string.Equals(parts[9], "null", StringComparison.OrdinalIgnoreCase) ? null : parts[9];

                var manager = Globals.GlobalSettingsManager;
                var updateCheck = manager?.GlobalSettings?.UpdateCheck;
                if (updateCheck == null || manager == null)
                    return false;
                updateCheck.DoCheckOnline = doCheckOnline;
                updateCheck._VersionChecked = versionChecked;
                updateCheck.IsUpdateAvailable = isUpdateAvailable;
                updateCheck.IgnoreThisUpdate = ignoreThisUpdate;
                updateCheck.IgnoreAllUpdates = ignoreAllUpdates;
                updateCheck.IsMajorUpdate = isMajorUpdate;
                updateCheck.IsCriticalUpdate = isCriticalUpdate;
                updateCheck._NewVersionAvailable = newVersionAvailable;
                updateCheck.TimeStampLastCheck = timeStampLastCheck;
                updateCheck.NewName = newName;
                // The ten fields are saved as one unit; a failed save leaves the assigned values
                // in memory.
                return manager.Save();
            }
            catch (Exception ex)
            {
                Log?.Debug("Failed to apply UpdateCheck payload: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loop-thread body in which each pass handles at most one pipe connection. A handled
        /// message resets the failure count, while a pass that returns false or throws sleeps with
        /// growing backoff unless the server is stopping. Cancellation or a cleared running flag
        /// ends the loop.
        /// </summary>
        private void ReceiveAndProcessMessages(object? data)
        {
            // Captured once: Start creates the token source before this thread runs, and Stop
            // cancels that same source.
            var cancellationToken = _shutdownCts?.Token ?? CancellationToken.None;
            var failureCount = 0;
            while (_isRunning)
            {
                try
                {
                    // Check for cancellation before processing
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    var connected = _ReceiveAndProcessMessages(cancellationToken);
                    if (connected)
                    {
                        failureCount = 0;
                    }
                    else if (_isRunning && !cancellationToken.IsCancellationRequested)
                    {
                        // Only a pass that handled no message backs off, and a stop that arrives
                        // between the checks skips the sleep.
                        SleepWithBackoff(ref failureCount, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Shutdown requested
                    break;
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions from a pass are logged and counted as a failed
                    // connection for the backoff.
                    Log?.Error(ex, LogMessages.Server_Service_UnexpectedError);
                    if (_isRunning && !cancellationToken.IsCancellationRequested)
                    {
                        SleepWithBackoff(ref failureCount, cancellationToken);
                    }
                }
            }
        }

        /// <summary>
        /// Applies an exponential backoff (100ms -> 5s) when the pipe connection
        /// keeps failing - bad user exes or many rejected clients must not cause a
        /// tight CPU/log spin in the SYSTEM service. The wait is cancellable so a
        /// service stop interrupts it immediately.
        /// </summary>
        private static void SleepWithBackoff(ref int consecutiveFailures, CancellationToken ct)
        {
            // The delay doubles from 100 ms with each consecutive failure and is capped at 5000
            // ms: failures 0 to 5 give 100, 200, 400, 800, 1600 and 3200 ms, and from the sixth on
            // 100 << 6 = 6400 is cut to 5000. Capping the exponent keeps the shift small however
            // large the count grows.
            var exponent = Math.Min(consecutiveFailures, 6);
            var delayMs = (int)Math.Min(100L << exponent, 5000L);
            // Counting stops at int.MaxValue so that the increment never overflows.
            if (consecutiveFailures < int.MaxValue)
                consecutiveFailures++;
            // WaitOne returns as soon as the token is cancelled, so a stop does not wait out the
            // delay.
            ct.WaitHandle.WaitOne(delayMs);
        }

        /// <summary>
        /// Handles one connection: opens a new PipeServer, waits for one message, answers it and
        /// disposes the pipe. Returns true when a message was received and answered, even if the
        /// action failed. Returns false when there is no message or on a pipe I/O, malformed-data
        /// or disposal error, which makes the caller back off. Other exceptions reach the caller's
        /// catch.
        /// </summary>
        private bool _ReceiveAndProcessMessages(CancellationToken cancellationToken = default)
        {
            try
            {
                Log?.Debug("Waiting for message");

                using (PipeServer pipeServer = new PipeServer())
                {
                    var registryMessage = pipeServer.ReceiveMessage(cancellationToken);

                    Log?.Debug("Message received");

                    // Hello handshake: no user configuration, no lock, no user context.
                    if (registryMessage != null && registryMessage.IsHello)
                    {
                        Log?.Debug("Hello from client (lock-free fast path)");
                        pipeServer.SendAnswerToClient(true);
                        return true;
                    }

                    // Job status query: no user configuration, no lock, no user context.
                    if (registryMessage != null && registryMessage.IsGetJobStatus)
                    {
                        // Here the ID field carries a job ID from an earlier Start* reply, and the
                        // answer is the job manager's status string.
                        pipeServer.SendStringAnswerToClient(_jobManager.GetStatus(registryMessage.ID));
                        return true;
                    }

                    if (registryMessage != null && registryMessage.IsGetCapabilities)
                    {
                        Log?.Debug("Capability query from client (lock-free fast path)");
                        // Answers with the service's contract announcement string.
                        pipeServer.SendStringAnswerToClient(Lib.Contract.ServiceContract.CreateAnnouncement());
                        return true;
                    }

                    if (registryMessage != null)
                    {
                        // Registry operations need synchronization
                        lock (ProcessingLock)
                        {
                            // The bg* locals collect work for the background task below, which
                            // runs after the reply is sent; each stays null or default when its
                            // action does not apply.
                            bool success = false;
                            (string settingId, long regWriteMs, long persistWriteMs, long watcherCallMs, long totalMs) bgPerfLog = default;
                            string? bgRegisterSettingId = null;
                            string? bgUnregisterSettingId = null;
                            string? bgRegResetLog = null;
                            (string id, bool value)? bgRegChangeLog = null;
                            // When set, this string becomes the reply instead of the boolean
                            // result.
                            string? bgResultPayload = null;
                            try
                            {
                                // Initialize user context from the named pipe thread.
                                using (var user = new User(() => pipeServer.GetImpersonationUserSid(), pipeServer?.ImpersonationUserName))
                                {
                                    try
                                    {
                                        // Exactly one branch handles the message, chosen by the
                                        // first matching Is* flag; an unmatched action leaves
                                        // success false.
                                        if (registryMessage.IsSetEnabled)
                                        {
                                            var t0 = Stopwatch.GetTimestamp();
                                            // Resolves the setting definition; an unknown ID is
                                            // kept as sent and gets no pinned user SID.
                                            var targetSetting = Globals.SettingCollection?.ResolveById(registryMessage.ID);
                                            // The canonical ID, as the watcher keys its expected states (like the journal merge).
                                            registryMessage.ID = targetSetting?.ID ?? registryMessage.ID;
                                            // For current-user settings the SID is read now and
                                            // passed to the expected-state and
                                            // oscillation-suppression calls for this request.
                                            var pinnedUserSid = targetSetting?.IsForCurrentUser == true
                                                ? Globals.GetCurrentUserSID?.Invoke()
                                                : null;

                                            // Update the expected state BEFORE the registry write so
                                            // the watcher cannot revert the new value from a stale
                                            // expected state.
                                            if (registryMessage.Enable.HasValue && _autoReapplyManager != null)
                                            {
                                                _autoReapplyManager.UpdateExpectedState(
                                                    registryMessage.ID,
                                                    registryMessage.Enable.Value,
                                                    pinnedUserSid);
                                            }
                                            // The interval from tState to tRegWrite times the
                                            // write, service-write bracket included; the span from
                                            // t0 to tState, which covers resolving and the
                                            // expected-state update, counts only in the total.
                                            var tState = Stopwatch.GetTimestamp();

                                            // Suppress local state-change events while the service is
                                            // itself writing via SetRegistrySetting.
                                            _autoReapplyManager?.BeginServiceWrite(registryMessage.ID);
                                            // EndServiceWrite sits in finally, so the suppression
                                            // ends even when SetRegistrySetting throws.
                                            try
                                            {
                                                success = RegSettings.SetRegistrySetting(registryMessage, deferLogging: true);
                                            }
                                            finally
                                            {
                                                _autoReapplyManager?.EndServiceWrite(registryMessage.ID);
                                            }
                                            var tRegWrite = Stopwatch.GetTimestamp();
                                            // If the write fails, no persist happens and the
                                            // persist interval is reported as zero.
                                            var tPersist = tRegWrite;

                                            if (success)
                                            {
                                                // Persist the expected state so it survives a service restart.
                                                if (registryMessage.Enable.HasValue)
                                                {
                                                    // Failures of this save are logged by
                                                    // PersistEnforcedSettings; the reply depends only on
                                                    // the registry write.
                                                    PersistEnforcedSetting(registryMessage.ID, registryMessage.Enable.Value);
                                                    bgRegChangeLog = (registryMessage.ID, registryMessage.Enable.Value);
                                                }
                                                tPersist = Stopwatch.GetTimestamp();

                                                {
                                                    // Oscillation suppression is cleared only when
                                                    // hybrid mode is on, while the tamper backoff below
                                                    // is cleared in either case.
                                                    var hybridModeOn = Globals.GlobalSettingsManager?.GlobalSettings?.HybridModeEnabled == true;
                                                    if (hybridModeOn)
                                                    {
                                                        // Clear oscillation suppression - user explicitly changed the setting
                                                        _autoReapplyManager?.ClearOscillationSuppression(registryMessage.ID, pinnedUserSid);
                                                    }

                                                    // Clear TamperBackoffExceeded - user explicitly re-activated the setting
                                                    _autoReapplyManager?.ClearTamperProtectionBackoff(registryMessage.ID);

                                                    // RegisterSetting is deferred to the background task.
                                                    if (_autoReapplyManager != null)
                                                    {
                                                        // Registration happens after the reply, in the
                                                        // background task, and only when a manager exists at
                                                        // this point.
                                                        bgRegisterSettingId = registryMessage.ID;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Write failed - re-declare expected state from GlobalSettings
                                                // so the watcher does not revert what Windows still has.
                                                if (registryMessage.Enable.HasValue && _autoReapplyManager != null)
                                                {
                                                    // Falls back to the persisted snapshot value; with
                                                    // no snapshot entry, the expected state set before
                                                    // the write is left as it is.
                                                    var enforced = Globals.GlobalSettingsManager?.GlobalSettings?.EnforcedSettings?.Find(
                                                        e => string.Equals(e.ID, registryMessage.ID, StringComparison.OrdinalIgnoreCase));
                                                    if (enforced != null)
                                                        _autoReapplyManager.UpdateExpectedState(registryMessage.ID, enforced.Value, pinnedUserSid);
                                                }
                                            }

                                            // watcherCallMs is always 0 here. Example: with a
                                            // Stopwatch.Frequency of 10,000,000, a 25,000-tick
                                            // write gives 2.5 ms, which ToMs rounds to 2 because
                                            // Math.Round rounds halves to even.
                                            bgPerfLog = (registryMessage.ID,
                                                ToMs(tState, tRegWrite),
                                                ToMs(tRegWrite, tPersist),
                                                0L,
                                                ToMs(t0, tPersist));
                                        }
                                        else if (registryMessage.IsResetToFactory)
                                        {
                                            // The canonical ID is resolved first, so the expected
                                            // states, the snapshot entry and the unregistration
                                            // all use the same key as SetEnabled.
                                            registryMessage.ID = Globals.SettingCollection?.ResolveById(registryMessage.ID)?.ID ?? registryMessage.ID;
                                            // Expected states are cleared before the reset so that
                                            // the watcher holds no old value to restore over it.
                                            _autoReapplyManager?.ClearExpectedStates(registryMessage.ID);
                                            _autoReapplyManager?.BeginServiceWrite(registryMessage.ID);
                                            try
                                            {
                                                success = RegSettings.ResetToFactory(registryMessage, deferLogging: true);
                                            }
                                            finally
                                            {
                                                _autoReapplyManager?.EndServiceWrite(registryMessage.ID);
                                            }
                                            
                                            if (success)
                                            {
                                                bgRegResetLog = registryMessage.ID;
                                            }

                                            // The snapshot entry is removed and the setting
                                            // unregistered only when a manager exists; without
                                            // one, the persisted entry stays.
                                            if (success && _autoReapplyManager != null)
                                            {
                                                RemoveEnforcedSetting(registryMessage.ID);
                                                bgUnregisterSettingId = registryMessage.ID;
                                            }
                                        }
                                        else if (registryMessage.IsCleanupResidualPolicySubKeys)
                                        {
                                            // PolicyManager empty-SubKey cleanup for a recommendation
                                            // profile that was reset in full. ID carries the numeric
                                            // RecommendationType bit-mask; an invalid mask is rejected.
                                            if (RegistryMessageID.TryParseRecommendationMask(registryMessage.ID, 7, out var recommendationByte))
                                            {
                                                Log?.Debug("Cleaning up residual policy subkeys for recommendation mask {0}", recommendationByte);
                                                // A missing setting collection counts as a failure.
                                                success = Globals.SettingCollection?.CleanupResidualPolicySubKeys((RecommendationType)recommendationByte) ?? false;
                                                if (!success)
                                                    Logger?.LogDiagnosticError("Residual policy subkey cleanup after factory reset failed or was incomplete", null);
                                            }
                                            else
                                            {
                                                Log?.Debug("CleanupResidualPolicySubKeys: invalid recommendation mask '{0}' - rejected", registryMessage.ID);
                                                success = false;
                                            }
                                        }
                                        else if (registryMessage.IsReloadConfiguration)
                                        {
                                            Log?.Debug("Reloading configuration and enforcement state");
                                            success = ReloadConfigurationAndEnforcement();
                                        }
                                        else if (registryMessage.IsSetProfileEnforcement)
                                        {
                                            Log?.Debug("Setting profile enforcement to: {0}", registryMessage.Enable);
                                            if (registryMessage.Enable.HasValue)
                                            {
                                                success = SetProfileEnforcementState(registryMessage.Enable.Value);
                                            }
                                            else
                                            {
                                                Log?.Debug("SetProfileEnforcement called with null Enable value");
                                                success = false;
                                            }
                                        }
                                        else if (registryMessage.IsPersistEnforcedSettings)
                                        {
                                            Log?.Debug("Persisting enforcement snapshot payload");
                                            // Here the ID field carries the whole "ID=bool|..."
                                            // batch.
                                            success = PersistEnforcedSettingsPayload(registryMessage.ID);
                                        }
                                        else if (registryMessage.IsSetEnforcementMode)
                                        {
                                            Log?.Debug("Setting enforcement mode: {0}", registryMessage.ID);
                                            // Here the ID field carries "mode|delaySeconds".
                                            success = ApplyEnforcementModePayload(registryMessage.ID);
                                        }
                                        else if (registryMessage.IsSetAcceptExternalChanges)
                                        {
                                            Log?.Debug("Setting 'accept outside changes' to: {0}", registryMessage.Enable);
                                            // A missing Enable value fails without touching the
                                            // settings.
                                            success = registryMessage.Enable.HasValue && SetAcceptExternalChangesState(registryMessage.Enable.Value);
                                        }
                                        else if (registryMessage.IsEnableLogging)
                                        {
                                            Log?.Debug("Enabling logging");
                                            // The switch is kept in the global settings, which the
                                            // start reads and the log dialog shows.
                                            Logger.LoggingEnabled = true;
                                            // The in-memory logger is already switched on; success
                                            // reflects only the save of the persisted flag.
                                            Globals.GlobalSettingsManager.GlobalSettings.RegistryChangeLoggingEnabled = true;
                                            success = Globals.GlobalSettingsManager.Save();
                                        }
                                        else if (registryMessage.IsDisableLogging)
                                        {
                                            Log?.Debug("Disabling logging");
                                            Logger.LoggingEnabled = false;
                                            // As with enabling, the logger stops at once and the
                                            // reply is only the save result.
                                            Globals.GlobalSettingsManager.GlobalSettings.RegistryChangeLoggingEnabled = false;
                                            success = Globals.GlobalSettingsManager.Save();
                                        }
                                        else if (registryMessage.IsClearLog)
                                        {
                                            Log?.Debug("Clearing log");
                                            Logger.ClearAllEntries();
                                            success = true;
                                        }
                                        else if (registryMessage.IsCreateSystemRestorePoint)
                                        {
                                            // LEGACY: synchronous restore point over the pipe; current
                                            // clients use StartCreateSystemRestorePoint.
                                            Log?.Debug("Creating system restore point via service (legacy synchronous)");
                                            // The ID field carries the restore point description,
                                            // and this call blocks the message until it finishes.
                                            success = SystemRestorePointCreator.Create(registryMessage.ID);
                                        }
                                        else if (registryMessage.IsStartCreateSystemRestorePoint)
                                        {
                                            Log?.Debug("Starting system restore point job via service");
                                            // Copied to a local so that the job lambda does not
                                            // read registryMessage after this handler returns.
                                            var srpDescription = registryMessage.ID;
                                            var srpJobId = _jobManager.TryStartJob("CreateSystemRestorePoint", () => SystemRestorePointCreator.Create(srpDescription));
                                            // The reply is the job ID, or "Busy" when TryStartJob
                                            // returns null; success only feeds the debug log.
                                            bgResultPayload = srpJobId ?? "Busy";
                                            success = srpJobId != null;
                                        }
                                        else if (registryMessage.IsUpdateNotificationSettings)
                                        {
                                            Log?.Debug("Updating notification settings: {0}", registryMessage.ID);
                                            // The ID field carries the notification payload that
                                            // ApplyNotificationSettingsPayload parses.
                                            success = ApplyNotificationSettingsPayload(registryMessage.ID);
                                        }
                                        else if (registryMessage.IsSetHybridMode)
                                        {
                                            Log?.Debug("Setting Hybrid Mode to: {0}", registryMessage.Enable);
                                            if (registryMessage.Enable.HasValue)
                                            {
                                                // The new flag is saved and then activated by a
                                                // reload, and the reply is the save result.
                                                Globals.GlobalSettingsManager.GlobalSettings.HybridModeEnabled = registryMessage.Enable.Value;
                                                success = Globals.GlobalSettingsManager.Save();

                                                // Reload configuration so the change takes effect.
                                                if (success)
                                                {
                                                    ReloadConfigurationAndEnforcement();
                                                }
                                            }
                                            else
                                            {
                                                Log?.Debug("SetHybridMode called with null Enable value");
                                                success = false;
                                            }
                                        }
                                        else if (registryMessage.IsStoreLicense)
                                        {
                                            Log?.Debug("Storing license via service");
                                            // The ID field carries the license text, which is
                                            // stored as sent.
                                            Globals.GlobalSettingsManager.GlobalSettings.License = registryMessage.ID;
                                            success = Globals.GlobalSettingsManager.Save();
                                        }
                                        else if (registryMessage.IsClearHybridModeSuppressions)
                                        {
                                            Log?.Debug("Clearing all Hybrid Mode suppressions");

                                            // Clear in-memory suppression registry first, then persisted settings
                                            if (_autoReapplyManager != null)
                                            {
                                                _autoReapplyManager.ClearAllOscillationSuppressions();
                                            }

                                            Globals.GlobalSettingsManager.GlobalSettings.HybridModeSuppressedSettings.Clear();
                                            success = Globals.GlobalSettingsManager.Save();
                                        }
                                        else if (registryMessage.IsUpdateUpdateCheck)
                                        {
                                            Log?.Debug("Updating UpdateCheck via service: {0}", registryMessage.ID);
                                            success = ApplyUpdateCheckPayload(registryMessage.ID);
                                        }
                                        else if (registryMessage.IsUninstallCopilotApps)
                                        {
                                            // LEGACY: synchronous removal over the pipe; current clients
                                            // use the Start* action.
                                            Log?.Debug("Uninstalling Copilot apps via service (legacy synchronous)");
                                            // Blocks this message until removal finishes, while
                                            // the Start* variant below returns a job ID instead.
                                            success = CopilotAppRemover.RemoveAllCopilotApps();
                                        }
                                        else if (registryMessage.IsStartUninstallCopilotApps)
                                        {
                                            Log?.Debug("Starting Copilot app removal job via service");
                                            // The method group is passed as the job body, and the
                                            // reply is the job ID or "Busy".
                                            var jobId = _jobManager.TryStartJob("UninstallCopilotApps", CopilotAppRemover.RemoveAllCopilotApps);
                                            bgResultPayload = jobId ?? "Busy";
                                            success = jobId != null;
                                        }
                                        else if (registryMessage.IsSafeEraseUserFolders)
                                        {
                                            // LEGACY: synchronous erase over the pipe; current clients
                                            // use the Start* action.
                                            Log?.Debug("Safe-erasing user folders via service (legacy synchronous)");
                                            // The folders are chosen by the impersonated client's
                                            // SID, read inside the user scope.
                                            success = UserFolderEraser.EraseUserFolders(user.GetCurrentUserSID());
                                        }
                                        else if (registryMessage.IsStartSafeEraseUserFolders)
                                        {
                                            Log?.Debug("Starting user folder erase job via service");
                                            // Capture the SID now; the job runs after the user scope is disposed.
                                            var eraseJobUserSid = user.GetCurrentUserSID();
                                            var jobId = _jobManager.TryStartJob("SafeEraseUserFolders", () => UserFolderEraser.EraseUserFolders(eraseJobUserSid));
                                            bgResultPayload = jobId ?? "Busy";
                                            success = jobId != null;
                                        }
                                        else if (registryMessage.IsDetectRecallFolders)
                                        {
                                            Log?.Debug("Detecting Recall folders via service");
                                            // A null result fails with a boolean reply; otherwise
                                            // the JSON string itself is the reply.
                                            var exportJson = UserFolderEraser.DetectRecallFolders(user.GetCurrentUserSID());
                                            if (exportJson != null)
                                            {
                                                bgResultPayload = exportJson;
                                                success = true;
                                            }
                                            else
                                            {
                                                success = false;
                                            }
                                        }
                                        else if (registryMessage.IsGetSecureBootStatus)
                                        {
                                            Log?.Debug("Getting Secure Boot status via service");
                                            try
                                            {
                                                // A fresh provider is built for each request from
                                                // the checker and the registry and event-log
                                                // readers.
                                                var checker = new MelsaRa.ShutUp10.Lib.Engine.SecureBootCertificates.WindowsSecureBootChecker();
                                                var registryReader = new MelsaRa.ShutUp10.Lib.Engine.SecureBootCertificates.WindowsSecureBootRegistryReader();
                                                var eventLogReader = new MelsaRa.ShutUp10.Lib.Engine.SecureBootCertificates.WindowsSecureBootEventLogReader();
                                                var provider = new MelsaRa.ShutUp10.Lib.Engine.SecureBootCertificates.SecureBootStatusProvider(checker, registryReader, eventLogReader);
                                                var status = provider.GetStatus();
                                                // Serialized with System.Text.Json default options,
                                                // and the JSON becomes the reply.
                                                bgResultPayload = JsonSerializer.Serialize(status);
                                                success = true;
                                            }
                                            catch (Exception ex)
                                            {
                                                Log?.Debug(ex, "SecureBootStatus check failed");
                                                // A failure here answers false without reaching the
                                                // outer handler's error log.
                                                success = false;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log?.Error(ex, LogMessages.Server_MessageProcessingError);
                                        success = false;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // When the user context cannot be constructed, no action has run
                                // and success is still false, so the client receives a false
                                // reply.
                                Log?.Debug(ex, "User context initialization failed; sending failure response to client");
                            }

                            Log?.Debug("SendAnswerToClient: {0}", success);

                            // send answer FIRST (client responsiveness priority over logging)
                            if (bgResultPayload != null)
                                pipeServer?.SendStringAnswerToClient(bgResultPayload);
                            else
                                pipeServer?.SendAnswerToClient(success);

                            // Capture per-call locals BEFORE handing off to background work.
                            var bgPerfLogLocal   = bgPerfLog;
                            // Message fields are copied so that the background task works on
                            // values fixed at reply time rather than on the message object.
                            var bgRegChangeLogLocal = bgRegChangeLog;
                            var bgRegResetLogLocal = bgRegResetLog;
                            var bgRegisterSettingIdLocal   = bgRegisterSettingId;
                            var bgUnregisterSettingIdLocal = bgUnregisterSettingId;
                            var bgAction = registryMessage.Action;
                            var bgId     = registryMessage.ID;
                            var bgEnable = registryMessage.Enable;

                            // Deferred work runs off the pipe loop so the client gets its answer first.
                            _ = Task.Run(() =>
                            {
                                try
                                {
                                    // The default tuple has a null settingId, so timing is logged
                                    // only for SetEnabled messages.
                                    if (bgPerfLogLocal.settingId != null)
                                    {
                                        Logger?.LogRequestTiming(bgPerfLogLocal.settingId, bgPerfLogLocal.regWriteMs, bgPerfLogLocal.persistWriteMs, bgPerfLogLocal.watcherCallMs);
                                        Log?.Debug("Perf[SetEnabled/{0}]: regWrite={1}ms persist={2}ms watcher={3}ms total={4}ms", bgPerfLogLocal.settingId, bgPerfLogLocal.regWriteMs, bgPerfLogLocal.persistWriteMs, bgPerfLogLocal.watcherCallMs, bgPerfLogLocal.totalMs);
                                    }

                                    try
                                    {
                                        // Every message that reaches this point is logged,
                                        // whatever its result.
                                        Logger?.LogClientMessage(bgAction, bgId, bgEnable);
                                    }
                                    catch (Exception ex) // async failure - audit-log quality alone, worker continues
                                    {
                                        Log?.Debug("Failed to log client message: {0}", ex.Message);
                                    }

                                    if (bgRegChangeLogLocal != null)
                                    {
                                        try
                                        {
                                            Logger?.LogRegistryChange(bgRegChangeLogLocal.Value.id, bgRegChangeLogLocal.Value.value);
                                        }
                                        catch (Exception ex) // async failure - audit-log quality alone, worker continues
                                        {
                                            Log?.Debug("Failed to log registry change for {0}: {1}", bgRegChangeLogLocal.Value.id, ex.Message);
                                        }
                                    }
                                    
                                    if (bgRegResetLogLocal != null)
                                    {
                                        try
                                        {
                                            Logger?.LogRegistryReset(bgRegResetLogLocal);
                                        }
                                        catch (Exception ex) // async failure - audit-log quality alone, worker continues
                                        {
                                            Log?.Debug("Failed to log registry reset for {0}: {1}", bgRegResetLogLocal, ex.Message);
                                        }
                                    }

                                    // The manager field is read again when the task runs; if Stop
                                    // has cleared it meanwhile, registration is skipped.
                                    if (bgRegisterSettingIdLocal != null && _autoReapplyManager != null)
                                    {
                                        try
                                        {
                                            _autoReapplyManager.RegisterSetting(bgRegisterSettingIdLocal);
                                        }
                                        catch (Exception ex) // async failure - the setting still works, only auto-reapply coverage is degraded
                                        {
                                            Log?.Debug("Failed to register setting {0} for auto-reapply: {1}", bgRegisterSettingIdLocal, ex.Message);
                                        }
                                    }

                                    if (bgUnregisterSettingIdLocal != null && _autoReapplyManager != null)
                                    {
                                        try
                                        {
                                            _autoReapplyManager.UnregisterSetting(bgUnregisterSettingIdLocal);
                                        }
                                        catch (Exception ex) // async failure - a stale auto-reapply registration is harmless, the reply already succeeded
                                        {
                                            Log?.Debug("Failed to unregister setting {0}: {1}", bgUnregisterSettingIdLocal, ex.Message);
                                        }
                                    }
                                }
                                catch (Exception ex) // async failure - whole deferred-work block; worker continues, no caller remains
                                {
                                    Log?.Debug("Background deferred work failed: {0}", ex.Message);
                                }
                            });
                        }
                        // True even when the action failed: a message was received and answered,
                        // so the loop resets its backoff.
                        return true;
                    }
                    // A null message returns false, and the loop backs off.
                    return false;
                }
            }
            catch (System.IO.IOException ex)
            {
                // Pipe I/O errors, malformed message data and a disposed pipe end this connection
                // only; the loop backs off and then opens a new pipe.
                Log?.Debug(ex.Message);
                return false;
            }
            catch (System.IO.InvalidDataException ex)
            {
                Log?.Debug(ex.Message);
                return false;
            }
            catch (ObjectDisposedException ex)
            {
                Log?.Debug(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Converts a pair of Stopwatch ticks into integer milliseconds (rounded).
        /// </summary>
        private static long ToMs(long startTick, long endTick) =>
            (long)Math.Round((endTick - startTick) * 1000.0 / Stopwatch.Frequency);
    }
}
