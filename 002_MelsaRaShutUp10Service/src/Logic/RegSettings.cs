using MelsaRa.ShutUp10.Service.Lib.Messaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.ShutUp10.Lib.Engine;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Features;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Engine.WinSys;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.ShutUp10.Service.Logic
{
    /// <summary>
    /// Applies or resets settings resolved by ID. It reports refused writes once per setting for
    /// the lifetime of this instance and starts a policy refresh after successful policy writes.
    /// </summary>
    internal class RegSettings
    {
        private readonly RegistryChangeLogger? _logger;
        /// <summary>
        /// IDs are compared case-insensitively, so IDs differing only in case share one report
        /// entry.
        /// </summary>
        private readonly HashSet<string> _reportedWriteFailures = new(StringComparer.OrdinalIgnoreCase);
        private readonly Object _reportedWriteFailuresLock = new();
        /// <summary>
        /// Also guarded by _reportedWriteFailuresLock. Unlike write failures, these entries are
        /// never removed.
        /// </summary>
        private readonly HashSet<string> _reportedTamperWarnings = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// With no logger, diagnostic and change entries are dropped, but the debug log still
        /// receives messages.
        /// </summary>
        public RegSettings(RegistryChangeLogger logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reports a refused registry write once per setting and session, so the diagnostic log stays
        /// readable. Reads the categorised diagnostic the write helpers recorded.
        /// </summary>
        private void ReportWriteFailure(string id, string operation)
        {
            // Invalid-setting failures go only to the debug log, every time, and never enter the
            // once-per-setting set.
            if (OORegistry.LastWriteFailureKind == RegistryWriteFailureKind.InvalidSetting)
            {
                Log?.Debug("Setting {0} could not be {1}: {2}", id, operation, OORegistry.LastWriteFailure);
                return;
            }

            lock (_reportedWriteFailuresLock)
            {
                // Add returns false when the ID was already reported. That suppresses the repeat
                // until ClearReportedWriteFailure runs.
                if (!_reportedWriteFailures.Add(id))
                {
                    return;
                }
            }
            // Written outside the lock, using the failure detail left by the write in the calling
            // method.
            _logger?.LogDiagnosticError(
                $"Setting {id} could not be {operation}: {OORegistry.LastWriteFailure ?? "the registry write was refused (no further detail available)"}. " +
                "Further failures of this setting are not logged until it succeeds again.");
        }

        private void ClearReportedWriteFailure(string id)
        {
            lock (_reportedWriteFailuresLock)
            {
                // After a success, the next refusal of this setting is reported again.
                _reportedWriteFailures.Remove(id);
            }
        }

        /// <summary>
        /// Warns once per setting and session when a setting in an area owned by Defender Tamper Protection
        /// is changed while Tamper Protection is on, since Defender may revert the value and flag it.
        /// </summary>
        private void WarnIfTamperProtected(SettingSet settingSet, string operation)
        {
            try
            {
                // The Tamper Protection state is queried only for settings in its area.
                if (!settingSet.IsInDefenderTamperProtectedArea
                    || Globals.TamperProtection.GetState() != DefenderTamperProtection.TamperProtectionState.On)
                {
                    return;
                }

                // Log the warning once per setting per service session, like write failures.
                lock (_reportedWriteFailuresLock)
                {
                    if (!_reportedTamperWarnings.Add(settingSet.ID))
                    {
                        return;
                    }
                }

                _logger?.LogDiagnosticError(
                    $"Setting {settingSet.ID} is being {operation} while Microsoft Defender Tamper Protection is {Globals.TamperProtection.Describe()}: " +
                    $"{settingSet.DescribeDefenderTamperProtectedKeys()}. Defender may revert the value and report it as " +
                    "VirTool:Win32/DefenderTamperingRestore. Further attempts for this setting are not logged.");
            }
            catch (Exception ex)
            {
                // Any failure of the check is swallowed, so it never prevents the write itself.
                Log?.Debug(ex, "Tamper-protection pre-write check failed for {0}", settingSet.ID);
            }
        }

        /// <summary>
        /// Records a setting that Windows refused to write. A later successful write of the same
        /// setting clears the record again.
        /// </summary>
        private static void RecordBlockedSetting(string id, string operation)
        {
            try
            {
                var settings = Globals.GlobalSettingsManager?.GlobalSettings;
                // Without loaded global settings, the tracker works on a throwaway list and
                // nothing is saved.
                var blocked = settings?.BlockedSettings ?? new List<BlockedSettingEntry>();
                var changed = Globals.BlockedSettingsTracker.MarkRefused(
                    blocked,
                    id,
                    OORegistry.LastWriteFailureKind,
                    OORegistry.LastWriteFailure,
                    SystemInfo.OSBuildText,
                    DateTime.UtcNow);
                if (!changed || settings == null)
                {
                    return;
                }

                Log?.Debug("Setting {0} recorded as blocked by Windows after a refused {1}", id, operation);
                // Saved only when the tracker reports a change, so repeated refusals of an already
                // recorded setting cause no rewrite.
                Globals.GlobalSettingsManager?.Save(null);
            }
            catch (Exception ex)
            {
                Log?.Debug(ex, "Failed to record blocked setting {0}", id);
            }
        }

        /// <summary>Clears a setting's blocked record once Windows accepts a write to it again.</summary>
        private static void ClearBlockedSetting(string id)
        {
            try
            {
                var settings = Globals.GlobalSettingsManager?.GlobalSettings;
                var blocked = settings?.BlockedSettings ?? new List<BlockedSettingEntry>();
                if (Globals.BlockedSettingsTracker.ClearOnSuccess(blocked, id) && settings != null)
                {
                    Log?.Debug("Setting {0} is writable again - blocked state cleared", id);
                    Globals.GlobalSettingsManager?.Save(null);
                }
            }
            catch (Exception ex)
            {
                Log?.Debug(ex, "Failed to clear blocked setting {0}", id);
            }
        }
        
        public void Init()
        {
            RegistryWrapperApp.SetCallbacks(false);

            Globals.SettingCollection.Init(true);
            // Any failure inside is caught, so application detection cannot make Init throw.
            LogInstalledApplications();
        }

        private void LogInstalledApplications()
        {
            try
            {
                var detected = InstalledApplicationChecker.GetInstalledApplications();
                if (detected.Count > 0)
                {
                    foreach (var app in detected)
                    {
                        Log?.Debug("Installed application detected that may hold user-context registry settings: {0} {1}", app.Name, app.Version ?? "(unknown version)");
                    }

                    _logger?.LogInstalledApplications(detected);
                }
            }
            catch (Exception ex)
            {
                Log?.Debug(ex, "Failed to check for locally installed applications");
            }
        }

        public bool SetRegistrySetting(RegistryMessageID registryMessage, bool deferLogging = false)
        {
            Log?.Debug("SetRegistrySetting: ID: {0}, Enable: {1}", registryMessage.ID, registryMessage.Enable);
            
            var settingSet = Globals.SettingCollection.ResolveById(registryMessage.ID);
            // Both checks throw before any registry write, so an unknown ID or missing Enable
            // never reaches the settings or the blocked record.
            if (settingSet is null) throw new Exception("ID not found");
            if (registryMessage.Enable is null) throw new ArgumentNullException(nameof(registryMessage.Enable));
            
            // Must run before the write. ReportWriteFailure and RecordBlockedSetting read the last
            // failure, and without clearing it they could report a stale one from an earlier call.
            OORegistry.ClearLastWriteFailure();
            // The warning is issued before the write, whether or not the write then succeeds.
            WarnIfTamperProtected(settingSet, "applied");
            var success = settingSet.SetEnabled(registryMessage.Enable.Value);
            Log?.Debug("SetEnabled returned: {0}", success);
            
            if (success)
            {
                ClearReportedWriteFailure(registryMessage.ID);
                ClearBlockedSetting(registryMessage.ID);
            }
            else
            {
                ReportWriteFailure(registryMessage.ID, "applied");
                RecordBlockedSetting(registryMessage.ID, "apply");
            }

            // Policy writes update the registry immediately, but Explorer and other processes may
            // cache policy state. Running gpupdate /force broadcasts a policy refresh so the change
            // is visible immediately. Skipped when the write failed.
            if (success && settingSet.IsPolicy && Globals.GlobalSettingsManager.GlobalSettings.GpoUpdateEnabled)
            {
                // Runs in the background, so the returned value reflects only the registry write,
                // not the policy refresh.
                TriggerGpoUpdate();
            }

            // Log the change only if logging is not deferred and logger is available
            if (!deferLogging && success && _logger != null)
            {
                // Failures are reported above regardless of deferLogging. Only the success entry
                // can be left to the caller.
                _logger.LogRegistryChange(registryMessage.ID, registryMessage.Enable.Value);
            }
            
            return success;
        }

        public bool ResetToFactory(RegistryMessageID registryMessage, bool deferLogging = false)
        {
            Log?.Debug("ResetToFactory: ID: {0}", registryMessage.ID);
            
            var settingSet = Globals.SettingCollection.ResolveById(registryMessage.ID);
            if (settingSet is null) throw new Exception("ID not found");
            if (registryMessage.Enable is null) throw new ArgumentNullException(nameof(registryMessage.Enable));
            
            OORegistry.ClearLastWriteFailure();
            WarnIfTamperProtected(settingSet, "reset to factory defaults");
            var success = settingSet.ResetToFactory();
            Log?.Debug("ResetToFactory returned: {0}", success);
            
            if (success)
            {
                ClearReportedWriteFailure(registryMessage.ID);
                ClearBlockedSetting(registryMessage.ID);
            }
            else
            {
                ReportWriteFailure(registryMessage.ID, "reset to factory defaults");
                RecordBlockedSetting(registryMessage.ID, "reset");
            }

            // Same as SetRegistrySetting: a policy reset has to broadcast a refresh for Explorer and
            // similar processes to pick it up. Skipped when the reset failed (see SetRegistrySetting).
            if (success && settingSet.IsPolicy && Globals.GlobalSettingsManager.GlobalSettings.GpoUpdateEnabled)
            {
                TriggerGpoUpdate();
            }

            // Log the reset only if logging is not deferred and logger is available
            if (!deferLogging && success && _logger != null)
            {
                _logger.LogRegistryReset(registryMessage.ID);
            }
            
            return success;
        }

        /// <summary>
        /// Triggers a gpupdate /force to refresh Group Policy. Runs on a background ThreadPool
        /// thread (fire-and-forget) since gpupdate can take several seconds and the caller
        /// must not be blocked.
        /// </summary>
        private void TriggerGpoUpdate()
        {
            // The task is discarded and its result ignored. A request arriving while gpupdate
            // already runs is skipped by the helper, not queued.
            _ = Task.Run(async () =>
            {
                try
                {
                    await GpoUpdateHelper.ExecuteGpupdateAsync();
                }
                catch (Exception ex)
                {
                    Log?.Debug(ex, "Error during asynchronous GPO update");
                }
            });
        }
    }
}
