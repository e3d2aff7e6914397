using System.Text.Json;

namespace MelsaRa.ShutUp10.Service.Lib.Contract;

/// <summary>
/// What this service build understands, sent for GetCapabilities so that a client can tell an
/// older service apart before it uses a newer request.
/// </summary>
public static class ServiceContract
{
    public const int ProtocolVersion = 1;

    private static readonly string[] Actions =
    {
        "Hello", "GetJobStatus", "GetCapabilities", "SetEnabled", "ResetToFactory", "CleanupResidualPolicySubKeys",
        "ReloadConfiguration", "SetProfileEnforcement", "PersistEnforcedSettings", "SetEnforcementMode",
        "SetAcceptExternalChanges", "EnableLogging", "DisableLogging", "ClearLog", "CreateSystemRestorePoint",
        "StartCreateSystemRestorePoint", "UpdateNotificationSettings", "SetHybridMode", "StoreLicense",
        "ClearHybridModeSuppressions", "UpdateUpdateCheck", "UninstallCopilotApps", "StartUninstallCopilotApps",
        "SafeEraseUserFolders", "StartSafeEraseUserFolders", "DetectRecallFolders", "GetSecureBootStatus"
    };

    private sealed class Announcement
    {
        public int ProtocolVersion { get; set; }
        public List<string> Actions { get; set; } = new();
    }

    /// <summary>
    /// JSON: {"ProtocolVersion":1,"Actions":[...]}.
    /// </summary>
    public static string CreateAnnouncement() =>
        JsonSerializer.Serialize(new Announcement { ProtocolVersion = ProtocolVersion, Actions = Actions.ToList() });

    /// <summary>
    /// True when the announcement lists the action; false for a missing or unreadable one.
    /// </summary>
    public static bool Supports(string? announcement, string action)
    {
        if (string.IsNullOrEmpty(announcement))
            return false;
        try
        {
            return JsonSerializer.Deserialize<Announcement>(announcement)?.Actions.Contains(action) == true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
