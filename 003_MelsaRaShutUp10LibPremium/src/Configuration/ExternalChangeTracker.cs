using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.ShutUp10.Lib.Premium.Configuration
{
    /// <summary>
    /// Baseline for external changes: records, with the timestamp of the first
    /// observation, every setting whose state deviates from the active profile's
    /// expectation. Recorded entries persist in <see cref="UserSettings.ExternalChanges"/>.
    /// </summary>
    /// <remarks>The tracker never reads <see cref="UserSettings.ActiveProfileId"/>; callers pass the expectation.</remarks>
    public sealed class ExternalChangeTracker
    {
        private readonly UserSettingsManager _userSettingsManager;

        public ExternalChangeTracker(UserSettingsManager userSettingsManager)
        {
            _userSettingsManager = userSettingsManager ?? throw new ArgumentNullException(nameof(userSettingsManager));
        }

        /// <summary>
        /// Creates and attaches the list on first access, so later additions go into the persisted
        /// UserSettings object.
        /// </summary>
        private List<ExternalChangeEntry> Entries
        {
            get
            {
                return _userSettingsManager.UserSettings.ExternalChanges ??= new List<ExternalChangeEntry>();
            }
        }

        /// <summary>
        /// Records outside changes among the given changed setting IDs: deviations that were
        /// not recorded before. The first observation's timestamp is kept. Returns true when
        /// anything changed.
        /// </summary>
        public bool RecordOutsideChanges(IEnumerable<string> changedSettingIds, Dictionary<string, bool?> expected, SettingCollection settingCollection)
        {
            // Any null argument is treated as nothing to record and returns false instead of
            // throwing.
            if (changedSettingIds == null || expected == null || settingCollection == null) return false;

            var entries = Entries;
            var changed = false;
            var now = DateTime.UtcNow;

            foreach (var id in changedSettingIds)
            {
                // IDs with no expectation are skipped, so a hybrid profile never records settings
                // it does not list.
                if (!expected.TryGetValue(id, out var expectedValue)) continue;
                var setting = settingCollection.ResolveById(id);
                if (!ProfileExpectations.IsDeviation(setting, expectedValue)) continue;
                // An ID already recorded is not added again, which keeps the original
                // first-observed timestamp.
                if (entries.Any(e => string.Equals(e.ID, id, StringComparison.OrdinalIgnoreCase))) continue;

                entries.Add(new ExternalChangeEntry { ID = id, DetectedUtc = now });
                changed = true;
            }

            // Saves at most once per batch, and only when an entry was added.
            if (changed) Save();
            return changed;
        }

        /// <summary>
        /// Removes recorded entries whose setting is back on the expectation.
        /// </summary>
        public void Prune(Dictionary<string, bool?> expected, SettingCollection settingCollection)
        {
            var entries = Entries;
            if (entries.Count == 0) return;

            // A null expectation or catalog removes every entry. An entry whose ID no longer has
            // an expectation is removed too.
            var removed = entries.RemoveAll(e =>
                expected == null || settingCollection == null ||
                !expected.TryGetValue(e.ID, out var expectedValue) ||
                !ProfileExpectations.IsDeviation(settingCollection.ResolveById(e.ID), expectedValue));

            if (removed > 0) Save();
        }

        /// <summary>
        /// Removes recorded entries for the given setting IDs.
        /// </summary>
        public void Forget(IEnumerable<string> settingIds)
        {
            // Throws if settingIds is null, because the HashSet constructor requires a collection.
            var ids = new HashSet<string>(settingIds, StringComparer.OrdinalIgnoreCase);
            if (Entries.RemoveAll(e => ids.Contains(e.ID)) > 0) Save();
        }

        /// <summary>
        /// First-observed timestamp of a recorded outside change, or null when not recorded.
        /// </summary>
        public DateTime? GetDetectedUtc(string settingId)
        {
            var entry = Entries.FirstOrDefault(e => string.Equals(e.ID, settingId, StringComparison.OrdinalIgnoreCase));
            return entry?.DetectedUtc;
        }

        public HashSet<string> GetRecordedIds()
        {
            return new HashSet<string>(Entries.Select(e => e.ID), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Persist failures are only logged, so the in-memory entries and the saved file can drift
        /// apart until the next successful save.
        /// </summary>
        private void Save()
        {
            try
            {
                _userSettingsManager.Save(null, null);
            }
            catch (Exception ex)
            {
                // Internals.Log may be null, in which case the failure is dropped without any
                // trace.
                Internals.Log?.Debug(ex, "ExternalChangeTracker: failed to persist");
            }
        }
    }
}
