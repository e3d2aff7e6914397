using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.WinSys;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// Keeps the settings Windows refused to write, per Windows build, in
    /// GlobalSettings.BlockedSettings. A later successful write removes the record.
    /// </summary>
    public class BlockedSettingsTracker
    {
        public static BlockedSettingEntry? FindEntry(IReadOnlyList<BlockedSettingEntry>? entries, string settingId, string? osBuild)
        {
            if (entries == null || string.IsNullOrEmpty(settingId))
                return null;
            return entries.FirstOrDefault(e => string.Equals(e.ID, settingId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.OSBuild, osBuild, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsBlocked(List<BlockedSettingEntry>? entries, string settingId, string osBuild) => FindEntry(entries, settingId, osBuild) != null;

        /// <summary>
        /// Records a refused write. Invalid settings and a user hive unloaded at logoff are no
        /// refusal by Windows and are not recorded. Returns whether the list changed (a new record).
        /// </summary>
        public bool MarkRefused(List<BlockedSettingEntry> entries, string settingId, RegistryWriteFailureKind kind, string? failureDetail, string osBuild, DateTime nowUtc)
        {
            if (kind == RegistryWriteFailureKind.InvalidSetting || kind == RegistryWriteFailureKind.UserHiveUnavailable || string.IsNullOrEmpty(settingId))
                return false;
            lock (entries)
            {
                if (FindEntry(entries, settingId, osBuild) != null)
                    return false;
                entries.Add(new BlockedSettingEntry
                {
                    ID = settingId,
                    OSBuild = osBuild,
                    Kind = kind,
                    Detail = failureDetail,
                    FirstRefusedUtc = nowUtc,
                });
                return true;
            }
        }

        public bool ClearOnSuccess(List<BlockedSettingEntry> entries, string settingId)
        {
            lock (entries)
                return entries.RemoveAll(e => string.Equals(e.ID, settingId, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        public int DropEntriesFromOtherBuilds(List<BlockedSettingEntry> entries, string osBuild)
        {
            lock (entries)
                return entries.RemoveAll(e => !string.Equals(e.OSBuild, osBuild, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Drops records caused by a user hive being unloaded during the write.</summary>
        public int DropUserHiveTeardownEntries(List<BlockedSettingEntry> entries)
        {
            lock (entries)
                return entries.RemoveAll(e => e.Kind == RegistryWriteFailureKind.UserHiveUnavailable);
        }
    }

    /// <summary>The result of recording a revert by Defender Tamper Protection.</summary>
    public enum TamperRevertOutcome
    {
        /// <summary>The revert was recorded; the setting waits before the next attempt.</summary>
        BackedOff,
        /// <summary>The revert was already recorded (no retry since), or the setting is abandoned.</summary>
        AlreadyRecorded,
        /// <summary>Too many reverts: the setting is no longer reapplied on this build.</summary>
        Abandoned
    }

    /// <summary>
    /// Backs off from settings Defender Tamper Protection keeps reverting: each revert doubles the
    /// wait before the next attempt, and after MaxReverts the setting is abandoned on this build.
    /// A revert counts once per retry: detections before the next retry are the same revert.
    /// </summary>
    public class TamperProtectionBackoffTracker
    {
        private const int MaxReverts = 5;
        private static readonly TimeSpan FirstBackoff = TimeSpan.FromMinutes(15);

        public static TamperProtectedSettingEntry? FindEntry(List<TamperProtectedSettingEntry>? entries, string settingId, string osBuild)
        {
            if (entries == null || string.IsNullOrEmpty(settingId))
                return null;
            lock (entries)
                return entries.FirstOrDefault(e => string.Equals(e.ID, settingId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(e.OSBuild, osBuild, StringComparison.OrdinalIgnoreCase));
        }

        public static List<string> GetDueSettingIds(List<TamperProtectedSettingEntry> entries, string osBuild, DateTime nowUtc)
        {
            lock (entries)
                return entries.Where(e => !e.Abandoned && e.NextAttemptUtc <= nowUtc
                        && string.Equals(e.OSBuild, osBuild, StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.ID).ToList();
        }

        public TamperRevertOutcome RecordRevert(List<TamperProtectedSettingEntry> entries, string settingId, string reason, string osBuild, DateTime nowUtc)
        {
            lock (entries)
            {
                var entry = FindEntry(entries, settingId, osBuild);
                if (entry == null)
                {
                    entry = new TamperProtectedSettingEntry { ID = settingId, OSBuild = osBuild };
                    entries.Add(entry);
                }
                else if (entry.Abandoned || entry.LastAttemptUtc <= entry.LastRevertUtc)
                {
                    return TamperRevertOutcome.AlreadyRecorded;
                }

                entry.RevertCount++;
                entry.LastRevertUtc = nowUtc;
                entry.Detail = reason;
                if (entry.RevertCount >= MaxReverts)
                {
                    entry.Abandoned = true;
                    return TamperRevertOutcome.Abandoned;
                }
                entry.NextAttemptUtc = nowUtc + Backoff(entry.RevertCount);
                return TamperRevertOutcome.BackedOff;
            }
        }

        /// <summary>
        /// Records a retry; the next one waits a full back-off window. Returns whether an entry
        /// changed.
        /// </summary>
        public bool RecordAttempt(List<TamperProtectedSettingEntry> entries, string settingId, string osBuild, DateTime nowUtc)
        {
            lock (entries)
            {
                var entry = FindEntry(entries, settingId, osBuild);
                if (entry == null || entry.Abandoned)
                    return false;
                entry.LastAttemptUtc = nowUtc;
                entry.NextAttemptUtc = nowUtc + Backoff(entry.RevertCount);
                return true;
            }
        }

        public bool Clear(List<TamperProtectedSettingEntry> entries, string settingId)
        {
            lock (entries)
                return entries.RemoveAll(e => string.Equals(e.ID, settingId, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        public int DropEntriesFromOtherBuilds(List<TamperProtectedSettingEntry> entries, string osBuild)
        {
            lock (entries)
                return entries.RemoveAll(e => !string.Equals(e.OSBuild, osBuild, StringComparison.OrdinalIgnoreCase));
        }

        private static TimeSpan Backoff(int revertCount) => TimeSpan.FromTicks(FirstBackoff.Ticks << Math.Max(0, revertCount - 1));
    }

    /// <summary>
    /// Hybrid mode: detects settings that group policy keeps reverting and suppresses their
    /// enforcement, per setting and user. Keys are "id" or "id|sid". Thread-safe.
    /// </summary>
    public class GpoOscillationDetector
    {
        private const int RevertThreshold = 3;
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

        private readonly object _lock = new();
        private readonly Dictionary<string, List<DateTime>> _reverts = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _suppressed = new(StringComparer.OrdinalIgnoreCase);

        private static string Key(string settingId, string? userSid) => string.IsNullOrEmpty(userSid) ? settingId : settingId + "|" + userSid;

        public bool IsSuppressed(string settingId, string? userSid = null)
        {
            lock (_lock)
                return _suppressed.Contains(Key(settingId, userSid));
        }

        /// <summary>
        /// Records a revert; after RevertThreshold reverts within Window the setting is
        /// suppressed. Returns whether it is suppressed.
        /// </summary>
        public bool RecordRevertAndCheckSuppressed(string settingId, string? userSid)
        {
            string key = Key(settingId, userSid);
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                if (_suppressed.Contains(key))
                    return true;
                if (!_reverts.TryGetValue(key, out var times))
                    _reverts[key] = times = new List<DateTime>();
                times.RemoveAll(t => now - t > Window);
                times.Add(now);
                if (times.Count < RevertThreshold)
                    return false;
                _reverts.Remove(key);
                _suppressed.Add(key);
                return true;
            }
        }

        public void ClearSuppression(string settingId, string? userSid)
        {
            string key = Key(settingId, userSid);
            lock (_lock)
            {
                _suppressed.Remove(key);
                _reverts.Remove(key);
            }
        }

        public void ClearAll()
        {
            lock (_lock)
            {
                _suppressed.Clear();
                _reverts.Clear();
            }
        }

        public List<string> GetSuppressedSettingIds()
        {
            lock (_lock)
                return _suppressed.ToList();
        }

        public void RestoreSuppressedSettings(List<string>? ids)
        {
            lock (_lock)
            {
                _suppressed.Clear();
                if (ids != null)
                    _suppressed.UnionWith(ids.Where(i => !string.IsNullOrEmpty(i)));
            }
        }
    }
}
