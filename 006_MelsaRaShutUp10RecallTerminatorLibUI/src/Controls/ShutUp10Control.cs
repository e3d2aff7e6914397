namespace MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Controls;

/// <summary>
/// What the host hands to the AI-settings part of <see cref="RecallTerminatorControl"/>.
/// </summary>
public static class ShutUp10Control
{
    /// <summary>Asks for a system restore point before settings change; false cancels the change.</summary>
    public static Func<bool>? AskUserToCreateSystemRestorePointCallback { get; set; }

    public static Func<bool>? IsServiceAvailableCallback { get; set; }

    /// <summary>Tells whether Windows refused the setting (by ID) on this build.</summary>
    public static Func<string, bool>? IsSettingBlockedByWindowsCallback { get; set; }

    /// <summary>Raised after settings were changed from the tab.</summary>
    public static Action? OnSettingsChangedCallback { get; set; }
}
