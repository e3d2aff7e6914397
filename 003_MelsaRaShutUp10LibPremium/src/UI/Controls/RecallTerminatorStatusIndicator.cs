namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// Status color of the Recall "Terminator" entry point.
    /// </summary>
    public enum RecallTerminatorStatusIndicator
    {
        /// <summary>
        /// Three-step status scale, ordered from green through yellow to red.
        /// </summary>
        Green,
        Yellow,
        Red
    }
}
