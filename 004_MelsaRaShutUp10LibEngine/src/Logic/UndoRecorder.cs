/*
 * Records the setting state changes raised through Globals.OnSettingStateChanged while at least
 * one operation scope is open, and merges them per setting into a pending list. On a flush, that
 * list is folded into the session's undo entry and the whole history is saved as JSON. Initialize
 * must run first; until then BeginOperation returns null and changes are ignored. Undo walks an
 * entry's changes newest first and calls SetEnabled with each earlier state, while the _undoing
 * flag keeps those writes out of the history. All shared state is guarded by _lock, but the
 * registry writes of an undo run outside it.
 */
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using System.Text.Json;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// Records the setting changes the program makes within undo operations, one undo entry per
    /// session, and sets them back on request. The history is kept in a file beside the user
    /// settings.
    /// </summary>
    public static class UndoRecorder
    {
        private const string HistoryFileName = "UndoHistory.json";
        /// <summary>
        /// When a new session entry pushes the list past this count, the oldest entries are
        /// dropped; with 31 entries, RemoveRange(0, 1) removes the first.
        /// </summary>
        private const int MaxEntries = 30;

        private static readonly object _lock = new();
        private static string? _historyFile;
        /// <summary>
        /// Oldest first; the last element is the newest entry.
        /// </summary>
        private static List<UndoEntry> _entries = new();
        private static UndoEntry? _sessionEntry;
        /// <summary>
        /// A list rather than a set, so the same kind can be open twice; each scope removes only
        /// one occurrence when disposed.
        /// </summary>
        private static readonly List<UndoSourceKind> _openOperations = new();
        /// <summary>
        /// Changes recorded since the last flush, merged per setting and not yet in any entry.
        /// </summary>
        private static readonly List<UndoChange> _pending = new();
        /// <summary>
        /// True while an undo runs, so the changes it writes are not recorded as new changes.
        /// </summary>
        private static bool _undoing;

        /// <summary>
        /// Loads the history from the folder of the user settings and starts listening to setting
        /// changes.
        /// </summary>
        public static void Initialize(UserSettingsManager userSettingsManager)
        {
            lock (_lock)
            {
                _historyFile = Path.Combine(UserSettingsManager.SettingsFolder, HistoryFileName);
                _entries = LoadHistory(_historyFile);
                _sessionEntry = null;
                _openOperations.Clear();
                _pending.Clear();
                // Removing the handler before adding it keeps a repeated Initialize from
                // subscribing twice.
                Globals.OnSettingStateChanged -= OnSettingStateChanged;
                Globals.OnSettingStateChanged += OnSettingStateChanged;
            }
        }

        /// <summary>Starts a new session; a session still open is closed first.</summary>
        public static void BeginSession()
        {
            // No entry is created here; FlushUnsafe creates one when the first pending changes
            // arrive.
            EndSession();
        }

        /// <summary>Closes the current session's entry.</summary>
        public static void EndSession()
        {
            lock (_lock)
            {
                // Pending changes go into the entry before it is closed, so they are not carried
                // into the next session.
                FlushUnsafe();
                if (_sessionEntry != null)
                {
                    _sessionEntry.ClosedUtc = DateTime.UtcNow;
                    _sessionEntry = null;
                    SaveHistory();
                }
            }
        }

        /// <summary>
        /// Opens an operation: setting changes until the returned scope is disposed are recorded
        /// under the given kind. Null when the recorder is not initialized.
        /// </summary>
        public static IDisposable? BeginOperation(UndoSourceKind kind)
        {
            lock (_lock)
            {
                if (_historyFile == null)
                    return null;
                // The kind counts as open until the returned scope is disposed.
                _openOperations.Add(kind);
                return new OperationScope(kind);
            }
        }

        /// <summary>Moves the changes recorded so far into the session's entry and saves the history.</summary>
        public static void Flush()
        {
            lock (_lock)
            {
                FlushUnsafe();
            }
        }

        /// <summary>The newest entry that can be undone, or null.</summary>
        public static UndoEntry? PeekUndoable()
        {
            lock (_lock)
            {
                // Entries without changes are not offered.
                return _entries.LastOrDefault(e => e.ChangeCount > 0);
            }
        }

        /// <summary>The entries that can be undone, newest first.</summary>
        public static List<UndoEntry> GetUndoableEntries()
        {
            lock (_lock)
            {
                return _entries.Where(e => e.ChangeCount > 0).Reverse().ToList();
            }
        }

        /// <summary>Sets the settings of one entry back to their states before the entry.</summary>
        public static UndoResult Undo(UndoEntry entry, SettingCollection settingCollection, IProgress<BatchProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            return UndoEntries(new List<UndoEntry> { entry }, settingCollection, progress, cancellationToken);
        }

        /// <summary>Undoes every entry from the newest down to and including the given one, newest first.</summary>
        public static UndoResult UndoThrough(UndoEntry entry, SettingCollection settingCollection)
        {
            List<UndoEntry> entries;
            lock (_lock)
            {
                int index = _entries.IndexOf(entry);
                // Entries from the given one to the end, reversed so the newest comes first; with
                // five entries and index 2, the order is 4, 3, 2. An unknown entry gives an empty
                // list.
                entries = index < 0 ? new List<UndoEntry>() : _entries.Skip(index).Reverse().ToList();
            }
            return UndoEntries(entries, settingCollection, null, CancellationToken.None);
        }

        private static UndoResult UndoEntries(List<UndoEntry> entries, SettingCollection settingCollection, IProgress<BatchProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            var result = new UndoResult();
            // Pending changes are moved into their entries first, so they can be undone and are
            // counted in total.
            Flush();
            int total = entries.Sum(e => e.ChangeCount);
            int current = 0;
            lock (_lock)
            {
                _undoing = true;
            }
            try
            {
                foreach (var entry in entries)
                {
                    // Changes are set back newest first; those not done stay in the entry.
                    var remaining = new List<UndoChange>();
                    // A copy is iterated because ChangeList may be replaced below; reversing it
                    // sets later changes back before earlier ones.
                    foreach (var change in Enumerable.Reverse(entry.ChangeList.ToList()))
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Inserting at the front keeps the remaining changes in their original
                            // order, since the loop runs newest first.
                            remaining.Insert(0, change);
                            continue;
                        }

                        var setting = settingCollection?.ResolveById(change.SettingId);
                        // A setting that is gone, not applicable or already in its earlier state
                        // counts as skipped, and its change is not kept.
                        if (setting == null || !setting.IsApplicableToThisSystem || setting.CurrentEnabledState == change.PreviousValue)
                        {
                            result.SkippedTotal++;
                        }
                        else if (setting.SetEnabled(change.PreviousValue))
                        {
                            result.Restored++;
                        }
                        else
                        {
                            result.Failed++;
                            // Checked after each failure, because SetEnabled sets this flag on
                            // every write.
                            if (Globals.LastApplyWasServiceUnavailable)
                                result.ServiceUnavailable = true;
                            remaining.Insert(0, change);
                        }
                        // Progress is reported only for processed changes, so after a cancellation
                        // current stays below total.
                        progress?.Report(new BatchProgressUpdate(++current, total));
                    }

                    lock (_lock)
                    {
                        if (remaining.Count == 0)
                        {
                            _entries.Remove(entry);
                            // Clearing the session reference makes the next flush start a new
                            // entry rather than writing into a removed one.
                            if (ReferenceEquals(entry, _sessionEntry))
                                _sessionEntry = null;
                        }
                        else
                        {
                            entry.ChangeList = remaining;
                        }
                    }
                }
            }
            finally
            {
                lock (_lock)
                {
                    _undoing = false;
                    // Runs even when an undo throws, so the flag is cleared and the partly undone
                    // state is saved.
                    SaveHistory();
                }
            }
            return result;
        }

        private static void OnSettingStateChanged(string id, bool? previous, bool? current)
        {
            lock (_lock)
            {
                // Changes are recorded only after Initialize, outside an undo and inside at least
                // one open operation.
                if (_historyFile == null || _undoing || _openOperations.Count == 0 || string.IsNullOrEmpty(id))
                    return;
                MergeChange(_pending, id, previous, current);
            }
        }

        /// <summary>
        /// Adds a change to a list of changes: a setting already in it keeps its earlier previous
        /// state and takes the new one; a setting back in its previous state drops out.
        /// </summary>
        private static void MergeChange(List<UndoChange> changes, string id, bool? previous, bool? current)
        {
            // Setting IDs are matched without regard to case.
            var existing = changes.FirstOrDefault(c => string.Equals(c.SettingId, id, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                // A change that leaves the state as it was is not added.
                if (previous != current)
                    changes.Add(new UndoChange { SettingId = id, PreviousValue = previous, NewValue = current });
                return;
            }
            existing.NewValue = current;
            // For example, false toggled to true and back to false gives NewValue false, equal to
            // PreviousValue, so the setting drops out.
            if (existing.PreviousValue == existing.NewValue)
                changes.Remove(existing);
        }

        private static void FlushUnsafe()
        {
            if (_historyFile == null || _pending.Count == 0)
                return;

            // The entry is also replaced when an undo has removed it from the list.
            if (_sessionEntry == null || !_entries.Contains(_sessionEntry))
            {
                _sessionEntry = new UndoEntry { StartedUtc = DateTime.UtcNow };
                _entries.Add(_sessionEntry);
                // The new entry is last, so only older ones are trimmed.
                if (_entries.Count > MaxEntries)
                    _entries.RemoveRange(0, _entries.Count - MaxEntries);
            }

            foreach (var change in _pending)
                MergeChange(_sessionEntry.ChangeList, change.SettingId, change.PreviousValue, change.NewValue);
            _pending.Clear();
            // Every open kind is credited to the entry, including those of outer operations that
            // enclose the one being flushed.
            foreach (var kind in _openOperations.Distinct())
            {
                if (!_sessionEntry.SourceList.Contains(kind))
                    _sessionEntry.SourceList.Add(kind);
            }
            // Merging can cancel every change, and an empty entry is not kept.
            if (_sessionEntry.ChangeCount == 0)
            {
                _entries.Remove(_sessionEntry);
                _sessionEntry = null;
            }
            SaveHistory();
        }

        private static List<UndoEntry> LoadHistory(string file)
        {
            try
            {
                // A missing or unreadable file gives an empty history; read errors are logged.
                if (File.Exists(file))
                    return JsonSerializer.Deserialize<List<UndoEntry>>(File.ReadAllText(file)) ?? new List<UndoEntry>();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                Internals.Log?.Error(ex, "Could not read the undo history {0}", file);
            }
            return new List<UndoEntry>();
        }

        private static void SaveHistory()
        {
            if (_historyFile == null)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_historyFile)!);
                // The JSON is written to a temporary file and then moved over the history, so a
                // failed write does not leave a half-written history file.
                File.WriteAllText(_historyFile + ".tmp", JsonSerializer.Serialize(_entries));
                File.Move(_historyFile + ".tmp", _historyFile, true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Internals.Log?.Error(ex, "Could not write the undo history {0}", _historyFile);
            }
        }

        private sealed class OperationScope : IDisposable
        {
            private readonly UndoSourceKind _kind;
            private bool _disposed;

            public OperationScope(UndoSourceKind kind)
            {
                _kind = kind;
            }

            public void Dispose()
            {
                lock (_lock)
                {
                    // A second Dispose does nothing, so it cannot remove another open scope's
                    // occurrence of the same kind.
                    if (_disposed)
                        return;
                    _disposed = true;
                    // The flush runs before the kind is removed, so the kind is still listed as a
                    // source of the changes it made.
                    FlushUnsafe();
                    _openOperations.Remove(_kind);
                }
            }
        }
    }
}
