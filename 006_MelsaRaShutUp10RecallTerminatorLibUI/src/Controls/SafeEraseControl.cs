namespace MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Controls;

/// <summary>
/// What the host hands to the Recall-data part of <see cref="RecallTerminatorControl"/>.
/// </summary>
public static class SafeEraseControl
{
    public static Func<bool>? IsServiceAvailableCallback { get; set; }

    /// <summary>Erases the Recall data through the service: true when done, false when it failed, null when the service was lost.</summary>
    public static Func<bool?>? SafeEraseViaServiceCallback { get; set; }

    /// <summary>Asks the service for the Recall data of the current user; returns its detection JSON or null.</summary>
    public static Func<string?>? DetectRecallFoldersViaServiceCallback { get; set; }
}
