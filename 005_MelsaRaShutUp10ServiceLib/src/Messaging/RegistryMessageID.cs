/*
 * Holds one pipe request: PipeClient serializes it as JSON and PipeServer deserializes it from a
 * received frame. The service then picks its handler through the Is* properties, each an exact
 * match of Action against one fixed name. TryParseRecommendationMask validates a numeric payload
 * carried as text, such as one in ID.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace MelsaRa.ShutUp10.Service.Lib.Messaging;

/// <summary>
/// One request to the service. Action names the request; ID holds the setting ID or the
/// action's payload; Enable the requested state where the action has one. Only these three
/// travel over the pipe (as JSON); the Is* flags are derived from Action.
/// </summary>
public class RegistryMessageID
{
    public string? Action { get; set; }

    /// <summary>
    /// If the JSON omits ID, it keeps this empty string rather than becoming null.
    /// </summary>
    public string ID { get; set; } = string.Empty;

    /// <summary>
    /// Null when the request carries no state, so handlers can tell "not sent" from false.
    /// </summary>
    public bool? Enable { get; set; }

    [JsonIgnore] public bool IsHello => Is("Hello");
    [JsonIgnore] public bool IsGetJobStatus => Is("GetJobStatus");
    [JsonIgnore] public bool IsGetCapabilities => Is("GetCapabilities");
    [JsonIgnore] public bool IsSetEnabled => Is("SetEnabled");
    [JsonIgnore] public bool IsResetToFactory => Is("ResetToFactory");
    [JsonIgnore] public bool IsCleanupResidualPolicySubKeys => Is("CleanupResidualPolicySubKeys");
    [JsonIgnore] public bool IsReloadConfiguration => Is("ReloadConfiguration");
    [JsonIgnore] public bool IsSetProfileEnforcement => Is("SetProfileEnforcement");
    [JsonIgnore] public bool IsPersistEnforcedSettings => Is("PersistEnforcedSettings");
    [JsonIgnore] public bool IsSetEnforcementMode => Is("SetEnforcementMode");
    [JsonIgnore] public bool IsSetAcceptExternalChanges => Is("SetAcceptExternalChanges");
    [JsonIgnore] public bool IsEnableLogging => Is("EnableLogging");
    [JsonIgnore] public bool IsDisableLogging => Is("DisableLogging");
    [JsonIgnore] public bool IsClearLog => Is("ClearLog");
    [JsonIgnore] public bool IsCreateSystemRestorePoint => Is("CreateSystemRestorePoint");
    [JsonIgnore] public bool IsStartCreateSystemRestorePoint => Is("StartCreateSystemRestorePoint");
    [JsonIgnore] public bool IsUpdateNotificationSettings => Is("UpdateNotificationSettings");
    [JsonIgnore] public bool IsSetHybridMode => Is("SetHybridMode");
    [JsonIgnore] public bool IsStoreLicense => Is("StoreLicense");
    [JsonIgnore] public bool IsClearHybridModeSuppressions => Is("ClearHybridModeSuppressions");
    [JsonIgnore] public bool IsUpdateUpdateCheck => Is("UpdateUpdateCheck");
    [JsonIgnore] public bool IsUninstallCopilotApps => Is("UninstallCopilotApps");
    [JsonIgnore] public bool IsStartUninstallCopilotApps => Is("StartUninstallCopilotApps");
    [JsonIgnore] public bool IsSafeEraseUserFolders => Is("SafeEraseUserFolders");
    [JsonIgnore] public bool IsStartSafeEraseUserFolders => Is("StartSafeEraseUserFolders");
    [JsonIgnore] public bool IsDetectRecallFolders => Is("DetectRecallFolders");
    [JsonIgnore] public bool IsGetSecureBootStatus => Is("GetSecureBootStatus");

    /// <summary>
    /// Ordinal comparison is case-sensitive, so "hello" matches no property, and a null Action
    /// makes every Is* false.
    /// </summary>
    private bool Is(string action) => string.Equals(Action, action, StringComparison.Ordinal);

    /// <summary>
    /// Parses a RecommendationType bit-mask sent as decimal text; accepts 1..maxMask.
    /// </summary>
    public static bool TryParseRecommendationMask(string? text, int maxMask, out byte mask)
    {
        // Assigned first because an out parameter needs a value on every false return.
        mask = 0;
        // NumberStyles.None rejects signs, whitespace and separators, and TryParse fails on null.
        // With maxMask 7, "3" gives 3, while "0", "-1", " 3" and "8" fail. The byte.MaxValue check
        // caps the result at 255 even when maxMask is larger, so the cast below cannot wrap.
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 1 || value > maxMask || value > byte.MaxValue)
            return false;
        mask = (byte)value;
        return true;
    }
}
