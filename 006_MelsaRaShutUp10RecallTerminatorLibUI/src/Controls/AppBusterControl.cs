namespace MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Controls;

/// <summary>
/// What the host hands to the Copilot-app part of <see cref="RecallTerminatorControl"/>.
/// </summary>
public static class AppBusterControl
{
    /// <summary>Asks for a system restore point before apps are removed; false cancels the removal.</summary>
    public static Func<bool>? AskUserToCreateSystemRestorePointCallback { get; set; }

    public static Func<bool>? IsServiceAvailableCallback { get; set; }

    /// <summary>Removes the apps through the service: true when done, false when it failed, null when the service was lost.</summary>
    public static Func<bool?>? UninstallCopilotAppsViaServiceCallback { get; set; }
}
