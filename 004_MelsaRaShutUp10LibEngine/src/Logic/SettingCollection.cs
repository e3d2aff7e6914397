/*
 * Loads the settings catalogue from an XML resource embedded in the engine into SettingSet
 * objects, keeps them in file order plus an index by ID that ignores case, and reads each
 * setting's registry state. Batch operations pick active settings by a recommendation mask or by
 * ID and run them through RunBatch, which counts writes and refusals and reports progress.
 * Snapshots of SettingFileEntry items are produced here and compared against baselines to mark
 * ChangedComparedToLastStart, to enforce states or to toggle visibility. An edit-mode buffer,
 * guarded by its own lock, collects target states that ApplyBufferedChanges writes through
 * RestoreState. Init must run before any lookup, since the index is empty until then.
 */
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.WinSys;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// All settings of the catalogue, with batch operations and the edit-mode buffer.
    /// </summary>
    public class SettingCollection : IEnumerable<SettingSet>
    {
        /// <summary>
        /// Must equal the manifest name of the embedded resource; when it is not found
        /// LoadCatalogue throws InvalidOperationException.
        /// </summary>
        private const string CatalogueResourceName = "MelsaRa.ShutUp10.Lib.Engine.SettingsCatalogue.xml";
        /// <summary>
        /// Only keys containing this text followed by a backslash are cleaned up, and deletion of
        /// empty keys stops at the key ending with it.
        /// </summary>
        private const string PoliciesRoot = "\\Policies\\Microsoft";

        /// <summary>
        /// One setting state by ID, as stored in snapshots, profiles and settings files.
        /// </summary>
        public class SettingFileEntry
        {
            public string? ID { get; set; }

            /// <summary>
            /// Null means no known state; DiffRegSettings and EnforceSettings skip such entries,
            /// ShowSettings treats them as shown, and RestoreState resets the setting to factory.
            /// </summary>
            public bool? Enabled { get; set; }
        }

        /// <summary>
        /// Replaced together with _byId in Init; both hold the same SettingSet objects.
        /// </summary>
        private List<SettingSet> _settings = new();
        private Dictionary<string, SettingSet> _byId = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A null value stands for a reset to factory once ApplyBufferedChanges passes it to
        /// RestoreState.
        /// </summary>
        private readonly Dictionary<string, bool?> _bufferedChanges = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards only the buffer; the setting list and index are not locked.
        /// </summary>
        private readonly object _bufferLock = new();

        public int Count => _settings.Count;

        public IEnumerator<SettingSet> GetEnumerator() => _settings.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Loads the catalogue and reads every setting's state. Without ignoreCachedData an already
        /// loaded catalogue is kept and only the states are read again.
        /// </summary>
        public void Init(bool ignoreCachedData)
        {
            // An empty list also forces a load, so the first call loads the catalogue whatever the
            // flag says.
            if (ignoreCachedData || _settings.Count == 0)
            {
                var settings = LoadCatalogue();
                // Built before _settings is assigned, so if ToDictionary throws on a duplicate ID
                // (case ignored) the previously loaded catalogue stays in use.
                _byId = settings.ToDictionary(s => s.ID, StringComparer.OrdinalIgnoreCase);
                _settings = settings;
            }
            foreach (var setting in _settings)
            {
                // Runs on every call, cached catalogue or not, so states are always read again.
                setting.LoadRegistryState();
            }
        }

        private static List<SettingSet> LoadCatalogue()
        {
            XDocument document;
            using (var stream = typeof(SettingCollection).Assembly.GetManifestResourceStream(CatalogueResourceName)
                ?? throw new InvalidOperationException("The settings catalogue is missing from the engine."))
            {
                document = XDocument.Load(stream);
            }

            var settings = new List<SettingSet>();
            // Links are resolved only after all categories are read, because a Linked ID may name
            // a setting that comes later in the file.
            var links = new List<(SettingSet setting, string linkedId)>();
            foreach (var categoryElement in document.Root!.Elements("Category"))
            {
                // Enum.Parse throws on an unknown category ID; missing Name or ShortName become
                // empty strings.
                var category = new Category(
                    Enum.Parse<CategoryID>((string)categoryElement.Attribute("ID")!),
                    (string?)categoryElement.Attribute("Name") ?? string.Empty,
                    (string?)categoryElement.Attribute("ShortName") ?? string.Empty);

                foreach (var settingElement in categoryElement.Elements("Setting"))
                {
                    var regSettings = settingElement.Elements("Value").Select(v =>
                    {
                        // Parsed first because ParseValue needs the kind to decide how to read the
                        // On, Off and Default texts.
                        var kind = Enum.Parse<RegistryValueKind>((string)v.Attribute("Kind")!);
                        return new RegSetting(
                            new RegKey(Enum.Parse<RegKeyType>((string)v.Attribute("Root")!), (string)v.Attribute("Key")!),
                            (string)v.Attribute("Name")!,
                            kind,
                            ParseValue((string?)v.Attribute("On"), kind),
                            ParseValue((string?)v.Attribute("Off"), kind),
                            ParseValue((string?)v.Attribute("Default"), kind));
                    }).ToList();

                    var setting = new SettingSet(
                        (string)settingElement.Attribute("ID")!,
                        category,
                        Enum.Parse<RecommendationType>((string)settingElement.Attribute("Recommendation")!),
                        regSettings)
                    {
                        // A missing attribute casts to a null bool and becomes false; missing
                        // version attributes leave the versions null.
                        RequiresSystemReboot = (bool?)settingElement.Attribute("RequiresReboot") ?? false,
                        IsNotAvailableOnAllSystems = (bool?)settingElement.Attribute("NotOnAllSystems") ?? false,
                        MinimumWindowsVersion = ParseVersion((string?)settingElement.Attribute("MinimumWindowsVersion")),
                        MaximumWindowsVersion = ParseVersion((string?)settingElement.Attribute("MaximumWindowsVersion")),
                    };
                    settings.Add(setting);
                    if ((string?)settingElement.Attribute("Linked") is string linkedId)
                        links.Add((setting, linkedId));
                }
            }

            foreach (var (setting, linkedId) in links)
            {
                // A Linked ID that names no setting leaves LinkedSettingSet null without error.
                setting.LinkedSettingSet = settings.FirstOrDefault(s => string.Equals(s.ID, linkedId, StringComparison.OrdinalIgnoreCase));
            }
            return settings;
        }

        private static object? ParseValue(string? text, RegistryValueKind kind)
        {
            if (text == null)
                return null;
            // Only DWord texts become int, so "1" with kind DWord gives int 1 and
            // RegSetting.ValueEquals compares it as an int; every other kind keeps the text, and a
            // missing attribute gives null, meaning the value is deleted.
            return kind == RegistryValueKind.DWord ? int.Parse(text, CultureInfo.InvariantCulture) : text;
        }

        private static SystemInfo.WindowsVersion? ParseVersion(string? text) =>
            text == null ? null : Enum.Parse<SystemInfo.WindowsVersion>(text);

        public SettingSet? Find(string id) => ResolveById(id);

        /// <summary>Finds a setting by ID, ignoring case.</summary>
        public SettingSet? ResolveById(string id)
        {
            // Null and empty IDs return null before the lookup, which would otherwise throw on a
            // null key.
            if (string.IsNullOrEmpty(id))
                return null;
            return _byId.TryGetValue(id, out var setting) ? setting : null;
        }

        /// <summary>
        /// The mask is tested bitwise: RecommendedAndLimited (3) selects Recommended (1) and
        /// Limited (2) but not DontRecommend (4). An empty selection makes AreAllSettingsApplied
        /// return true.
        /// </summary>
        private List<SettingSet> Select(RecommendationType mask) =>
            _settings.Where(s => (s.Recommendation & mask) != 0 && s.IsSettingActive).ToList();

        /// <summary>
        /// Sets every active setting of the given recommendation levels. Returns the number of
        /// settings changed; refusals are counted in Globals.LastBatchRefusedCount.
        /// </summary>
        public int SetEnabled(RecommendationType type, bool enable, IProgress<BatchProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            // Settings already in the target state return null, so they count neither as changed
            // nor as refused.
            return RunBatch(Select(type), s => s.Enabled == enable ? null : s.SetEnabled(enable), progress, cancellationToken);
        }

        public int SetEnabled(RecommendationType type, bool enable) => SetEnabled(type, enable, null, CancellationToken.None);

        /// <summary>Resets every active setting of the given recommendation levels.</summary>
        public int ResetToFactory(RecommendationType type, IProgress<BatchProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            // Every selected setting is reset; no setting is skipped for already being at factory
            // state.
            return RunBatch(Select(type), s => s.ResetToFactory(), progress, cancellationToken);
        }

        /// <summary>
        /// Brings the listed settings to the given states (null resets to factory).
        /// </summary>
        public int RestoreState(Dictionary<string, bool?> states, IProgress<BatchProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            var targets = new List<(SettingSet setting, bool? value)>();
            foreach (var entry in states)
            {
                var setting = ResolveById(entry.Key);
                // Unknown or inactive IDs are dropped silently and do not appear in the progress
                // total.
                if (setting != null && setting.IsSettingActive)
                    targets.Add((setting, entry.Value));
            }
            var values = targets.ToDictionary(t => t.setting, t => t.value);
            // The operation receives only the setting, so values maps it back to its target; a
            // bool target equal to the current state is skipped, while a null target always calls
            // SetEnabled(null).
            return RunBatch(targets.Select(t => t.setting).ToList(),
                s => values[s] is bool v && s.Enabled == v ? null : s.SetEnabled(values[s]), progress, cancellationToken);
        }

        /// <summary>
        /// Same as RestoreState without progress and without cancellation.
        /// </summary>
        public int SetRegSettings(Dictionary<string, bool?> values) => RestoreState(values, null, CancellationToken.None);

        /// <summary>
        /// Runs the operation on each setting; the operation returns null when nothing had to be
        /// done. Returns the number of settings changed.
        /// </summary>
        private int RunBatch(List<SettingSet> settings, Func<SettingSet, bool?> operation, IProgress<BatchProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            int changed = 0, refused = 0, done = 0;
            foreach (var setting in settings)
            {
                // Checked before each setting; cancelling throws, so the refused count is not
                // published and settings already written keep their new state.
                cancellationToken.ThrowIfCancellationRequested();
                // Cleared per setting so a failure recorded by OORegistry belongs to the setting
                // being written.
                OORegistry.ClearLastWriteFailure();
                bool? result = operation(setting);
                if (result == true)
                    changed++;
                else if (result == false)
                    refused++;
                // Reported after each setting: for three settings the updates are 1/3, 2/3 and
                // 3/3.
                progress?.Report(new BatchProgressUpdate(++done, settings.Count));
            }
            // Overwritten by every completed batch, including one with no refusals.
            Globals.LastBatchRefusedCount = refused;
            return changed;
        }

        /// <summary>
        /// Whether every active setting of the given levels is enabled.
        /// </summary>
        public bool AreAllSettingsApplied(RecommendationType type) => Select(type).All(s => s.Enabled == true);

        /// <summary>
        /// Deletes policy keys of the given levels that were left empty, up to the policy root.
        /// Returns false when a key could not be deleted.
        /// </summary>
        public bool CleanupResidualPolicySubKeys(RecommendationType mask)
        {
            // Cleared once up front, so the result below covers the deletions of this call only.
            OORegistry.ClearLastWriteFailure();
            // Keys are deduplicated by their full path text ignoring case, so a key shared by
            // several values is handled once.
            var keys = _settings.Where(s => (s.Recommendation & mask) != 0 && s.IsPolicy)
                .SelectMany(s => s.RegSettings)
                .Select(r => r.RegistryKey)
                .Where(k => k?.SubKey != null && k.SubKey.IndexOf(PoliciesRoot + "\\", StringComparison.OrdinalIgnoreCase) >= 0)
                .GroupBy(k => k!.ToString(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()!);
            foreach (var key in keys)
            {
                string subKey = key.SubKey!;
                // For "SOFTWARE\Policies\Microsoft\Windows\DataCollection" stopAt is
                // "SOFTWARE\Policies\Microsoft", so empty keys are deleted up to and excluding
                // that root.
                string stopAt = subKey.Substring(0, subKey.IndexOf(PoliciesRoot, StringComparison.OrdinalIgnoreCase) + PoliciesRoot.Length);
                OORegistry.DeleteEmptyKeys(key, stopAt);
            }
            // True only when OORegistry holds no failure after all the deletions.
            return OORegistry.LastWriteFailureKind == RegistryWriteFailureKind.None;
        }

        /// <summary>
        /// Lets callers tell reboots needed by non-policy settings apart from policy ones.
        /// </summary>
        public bool HasNonPolicyRebootRequired => _settings.Any(s => s.SystemMustBeRebooted && !s.IsPolicy);

        public bool SystemMustBeRebooted => _settings.Any(s => s.SystemMustBeRebooted);

        public bool AtLeastOneSettingIsNotWritable => _settings.Any(s => !s.HasWriteAccess);

        public bool AtLeastOneChangeOccured => _settings.Any(s => s.Changed);

        public void ResetChangedComparedToLastStart()
        {
            foreach (var setting in _settings)
                setting.ChangedComparedToLastStart = false;
        }

        /// <summary>
        /// Marks each setting whose state differs from the baseline as changed since the last start.
        /// </summary>
        public void MarkDriftedFromBaseline(Dictionary<string, bool?> baseline)
        {
            // Settings missing from the baseline keep their mark; a setting with no current state
            // differs from a true or false baseline and is marked.
            foreach (var entry in baseline)
            {
                var setting = ResolveById(entry.Key);
                if (setting != null && entry.Value.HasValue)
                    setting.ChangedComparedToLastStart = setting.Enabled != entry.Value;
            }
        }

        /// <summary>
        /// Brings settings that drifted from the baseline back to it; returns the number fixed.
        /// </summary>
        public int FixDriftedSettings(Dictionary<string, bool?> baseline)
        {
            // Null baseline entries are dropped, so this never resets to factory; RestoreState
            // skips settings already at the baseline, so the count covers only settings written.
            var drifted = baseline.Where(e => e.Value.HasValue).ToDictionary(e => e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase);
            int fixedCount = RestoreState(drifted, null, CancellationToken.None);
            foreach (var entry in drifted)
            {
                var setting = ResolveById(entry.Key);
                // The mark is cleared only where the state now matches, so refused or failed
                // writes stay marked.
                if (setting != null && setting.Enabled == entry.Value)
                    setting.ChangedComparedToLastStart = false;
            }
            return fixedCount;
        }

        /// <summary>The states of the settings, of the shown ones only when onlyShown is set.</summary>
        public RegSettingList GetRegSettings(bool onlyShown = false)
        {
            // Every setting is listed when onlyShown is false; states may be null.
            return new RegSettingList(_settings.Where(s => !onlyShown || s.ShowSetting)
                .Select(s => new SettingFileEntry { ID = s.ID, Enabled = s.Enabled }));
        }

        /// <summary>
        /// Marks the settings whose state differs from the given snapshot; returns their number.
        /// </summary>
        public int DiffRegSettings(IEnumerable<SettingFileEntry> previous)
        {
            int diff = 0;
            foreach (var entry in previous)
            {
                var setting = entry.ID == null ? null : ResolveById(entry.ID);
                // Entries without a known state on either side are skipped and keep their previous
                // mark.
                if (setting == null || !entry.Enabled.HasValue || !setting.Enabled.HasValue)
                    continue;
                setting.ChangedComparedToLastStart = setting.Enabled != entry.Enabled;
                if (setting.ChangedComparedToLastStart)
                    diff++;
            }
            return diff;
        }

        /// <summary>
        /// Marks the listed settings as enforced and applies their value where it differs; returns
        /// the number of settings written.
        /// </summary>
        public int EnforceSettings(IEnumerable<SettingFileEntry> enforced)
        {
            int written = 0;
            foreach (var entry in enforced)
            {
                var setting = entry.ID == null ? null : ResolveById(entry.ID);
                if (setting == null || !entry.Enabled.HasValue)
                    continue;
                // Recorded even for inactive settings, which are not written.
                setting.EnforceSetting = entry.Enabled;
                // Counts only active settings that differ and whose write returned true.
                if (setting.IsSettingActive && setting.Enabled != entry.Enabled && setting.SetEnabled(entry.Enabled.Value))
                    written++;
            }
            return written;
        }

        /// <summary>
        /// Shows or hides the listed settings (Enabled false hides); returns the number changed.
        /// </summary>
        public int ShowSettings(IEnumerable<SettingFileEntry> visibility)
        {
            int changed = 0;
            foreach (var entry in visibility)
            {
                var setting = entry.ID == null ? null : ResolveById(entry.ID);
                if (setting == null)
                    continue;
                // Only an explicit false hides; null shows the setting.
                bool show = entry.Enabled != false;
                if (setting.ShowSetting != show)
                {
                    setting.ShowSetting = show;
                    changed++;
                }
            }
            return changed;
        }

        // Edit mode: changes are buffered instead of written until they are applied.

        public bool IsDeferredMode { get; set; }

        public int DeferredChangesCount
        {
            get
            {
                lock (_bufferLock)
                    return _bufferedChanges.Count;
            }
        }

        public void BufferChange(string id, bool? value)
        {
            // Resolved outside the lock; an unknown ID is still buffered, and RestoreState later
            // drops it.
            var setting = ResolveById(id);
            lock (_bufferLock)
            {
                // Going back to the current state drops the buffered change.
                if (setting != null && setting.Enabled == value)
                    _bufferedChanges.Remove(id);
                else
                    _bufferedChanges[id] = value;
            }
        }

        public bool HasBufferedChange(string id)
        {
            lock (_bufferLock)
                return _bufferedChanges.ContainsKey(id);
        }

        public bool? GetBufferedValue(string id)
        {
            lock (_bufferLock)
                return _bufferedChanges.TryGetValue(id, out var value) ? value : null;
        }

        public List<SettingFileEntry> GetBufferedChanges()
        {
            lock (_bufferLock)
                return _bufferedChanges.Select(e => new SettingFileEntry { ID = e.Key, Enabled = e.Value }).ToList();
        }

        /// <summary>Writes the buffered changes and empties the buffer.</summary>
        public void ApplyBufferedChanges()
        {
            Dictionary<string, bool?> changes;
            lock (_bufferLock)
            {
                // A copy is taken and the buffer cleared under the lock, then written outside it,
                // so changes buffered during the write stay for the next apply.
                changes = new Dictionary<string, bool?>(_bufferedChanges, StringComparer.OrdinalIgnoreCase);
                _bufferedChanges.Clear();
            }
            RestoreState(changes, null, CancellationToken.None);
        }

        /// <summary>Drops the buffered changes; returns the IDs dropped.</summary>
        public List<string> ClearBufferedChanges()
        {
            lock (_bufferLock)
            {
                // The keys are copied before clearing because the key collection is live.
                var ids = _bufferedChanges.Keys.ToList();
                _bufferedChanges.Clear();
                return ids;
            }
        }
    }
}
