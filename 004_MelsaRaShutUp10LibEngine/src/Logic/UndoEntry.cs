namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// What made the changes of an undo entry. Names that callers use for the same kind are
    /// aliases.
    /// </summary>
    public enum UndoSourceKind
    {
        SingleToggle = 0,
        UserToggle = SingleToggle,
        RecommendedApply = 1,
        Batch = RecommendedApply,
        AllApply = 2,
        ResetAll = 3,
        RestoreInitialState = 4,
        ProfileApply = 5,
        CustomProfile = ProfileApply
    }

    /// <summary>
    /// One setting changed within an undo entry: its state before the entry's first change to it
    /// and after the last. Null means the state was unset.
    /// </summary>
    public class UndoChange
    {
        public string SettingId { get; set; } = string.Empty;

        public bool? PreviousValue { get; set; }

        public bool? NewValue { get; set; }
    }

    /// <summary>
    /// The setting changes made by the program during one session (while the main window is
    /// shown).
    /// </summary>
    public class UndoEntry
    {
        public DateTime StartedUtc { get; set; }

        public DateTime? ClosedUtc { get; set; }

        public List<UndoSourceKind> SourceList { get; set; } = new();

        public List<UndoChange> ChangeList { get; set; } = new();

        [System.Text.Json.Serialization.JsonIgnore]
        public IReadOnlyList<UndoSourceKind> Sources => SourceList;

        [System.Text.Json.Serialization.JsonIgnore]
        public IEnumerable<UndoChange> Changes => ChangeList;

        [System.Text.Json.Serialization.JsonIgnore]
        public int ChangeCount => ChangeList.Count;
    }

    /// <summary>
    /// The outcome of an undo: settings set back, settings skipped (gone, not applicable on this
    /// system, or already in their earlier state) and settings that could not be written.
    /// </summary>
    public class UndoResult
    {
        public int Restored { get; set; }

        public int SkippedTotal { get; set; }

        public int Failed { get; set; }

        /// <summary>Writes failed because the service, which writes for the program, was not available.</summary>
        public bool ServiceUnavailable { get; set; }
    }
}
