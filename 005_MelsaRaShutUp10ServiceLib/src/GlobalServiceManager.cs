using System.Globalization;
using System.IO;
using System.ServiceProcess;
using MelsaRa.License.SharedLib.Data;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Service.Lib.Contract;
using MelsaRa.ShutUp10.Service.Lib.Jobs;
using MelsaRa.ShutUp10.Service.Lib.Messaging;
using MelsaRa.ShutUp10.Service.Lib.Pipe;

namespace MelsaRa.ShutUp10.Service.Lib;

/// <summary>
/// The app's and the premium library's access to the service. Every call is one request over
/// the pipe; a null result means the service could not be reached.
/// </summary>
public static class GlobalServiceManager
{
    public static bool IsServiceAvailable() => Send("Hello", timeoutMs: Config.HelloTimeoutMs) is true;

    /// <summary>
    /// Checks the service again and records the result in Globals.IsServiceAvailable.
    /// </summary>
    public static async Task<bool> RefreshServiceAvailabilityAsync()
    {
        var available = await Task.Run(IsServiceAvailable).ConfigureAwait(false);
        Globals.IsServiceAvailable = available;
        return available;
    }

    /// <summary>
    /// Starts the installed service when it does not answer and waits until it does. False when it
    /// is not installed, may not be started by this user, or does not answer in time.
    /// </summary>
    public static async Task<bool> EnsureServiceRunningAsync()
    {
        if (await RefreshServiceAvailabilityAsync().ConfigureAwait(false))
            return true;
        if (!OperatingSystem.IsWindows())
            return false;

        try
        {
            using var controller = new ServiceController(Config.ServiceName);
            if (controller.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.Paused)
                controller.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Internals.Log?.Debug("GlobalServiceManager: service could not be started: {0}", ex.Message);
            return false;
        }

        var deadline = Environment.TickCount64 + Config.ServiceStartTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (await RefreshServiceAvailabilityAsync().ConfigureAwait(false))
                return true;
            await Task.Delay(Config.JobPollIntervalMs).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// True shortly after boot, while a delayed-start service may simply not have started yet.
    /// </summary>
    public static bool IsWithinDelayedAutoStartWindow() =>
        Environment.TickCount64 < Config.AutoStartDelayMs + Config.ServiceStartTimeoutMs;

    /// <summary>
    /// Whether the service's pipe exists at this moment (between two requests it briefly does not).
    /// </summary>
    public static bool DoesPipeExist()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Directory.GetFiles(@"\\.\pipe\").Any(p => string.Equals(Path.GetFileName(p), Config.PipeName, StringComparison.OrdinalIgnoreCase));
            return File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + Config.PipeName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool IsAcceptExternalChangesSupported =>
        ServiceContract.Supports(Send("GetCapabilities") as string, "SetAcceptExternalChanges");

    public static bool? SetEnabled(string settingId, bool enable) => SendBool("SetEnabled", settingId, enable);

    /// <summary>
    /// The service requires Enable on a reset although it does not use it.
    /// </summary>
    public static bool? ResetToFactory(string settingId) => SendBool("ResetToFactory", settingId, false);

    /// <summary>
    /// Matches Globals.AlternativeApplyActionToRegistry: action SetEnabled or ResetToFactory.
    /// </summary>
    public static bool? ApplyActionToRegistry(string action, string settingId, bool? value) =>
        action == "ResetToFactory" ? ResetToFactory(settingId) : SendBool(action, settingId, value);

    public static bool? SetProfileEnforcement(bool enabled) => SendBool("SetProfileEnforcement", enable: enabled);

    public static bool? SetAcceptExternalChanges(bool accept) => SendBool("SetAcceptExternalChanges", enable: accept);

    public static bool? SetHybridMode(bool enabled) => SendBool("SetHybridMode", enable: enabled);

    public static bool? ClearHybridModeSuppressions() => SendBool("ClearHybridModeSuppressions");

    public static bool? StoreLicense(string license) => SendBool("StoreLicense", license);

    /// <summary>
    /// Entries without a value are left out; the service keeps what it has for them.
    /// </summary>
    public static bool? PersistEnforcedSettings(Dictionary<string, bool?> settings)
    {
        var payload = string.Join("|", settings.Where(s => s.Value.HasValue).Select(s => $"{s.Key}={s.Value}"));
        return SendBool("PersistEnforcedSettings", payload);
    }

    public static bool? UpdateNotificationSettings(NotificationSettings settings)
    {
        var payload = string.Join("|",
            settings.Enabled,
            settings.AggregationIntervalSeconds.ToString(CultureInfo.InvariantCulture),
            settings.SuppressionThreshold.ToString(CultureInfo.InvariantCulture),
            settings.SuppressionWindowMinutes.ToString(CultureInfo.InvariantCulture),
            settings.PersistNotificationHistory,
            settings.PerSettingCooldownMinutes.ToString(CultureInfo.InvariantCulture));
        return SendBool("UpdateNotificationSettings", payload);
    }

    public static bool? UpdateUpdateCheck(UpdateCheck updateCheck)
    {
        var payload = string.Join("|",
            updateCheck.DoCheckOnline,
            updateCheck._VersionChecked ?? "null",
            updateCheck.IsUpdateAvailable,
            updateCheck.IgnoreThisUpdate,
            updateCheck.IgnoreAllUpdates,
            updateCheck.IsMajorUpdate,
            updateCheck.IsCriticalUpdate,
            updateCheck._NewVersionAvailable ?? "null",
            updateCheck.TimeStampLastCheck?.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) ?? "null",
            updateCheck.NewName ?? "null");
        return SendBool("UpdateUpdateCheck", payload);
    }

    public static bool? CreateSystemRestorePoint(string description) => RunJob("StartCreateSystemRestorePoint", description);

    public static bool? UninstallCopilotApps() => RunJob("StartUninstallCopilotApps");

    public static bool? SafeEraseUserFolders() => RunJob("StartSafeEraseUserFolders");

    /// <summary>
    /// JSON of RecallFolderDetectionResult, or null when the service could not detect.
    /// </summary>
    public static string? DetectRecallFolders() => Send("DetectRecallFolders") as string;

    /// <summary>
    /// JSON of the engine's Secure Boot status, or null when the service could not read it.
    /// </summary>
    public static string? GetSecureBootStatus() => Send("GetSecureBootStatus") as string;

    /// <summary>
    /// Starts a long operation and polls it to its end. True when it succeeded, false when it
    /// failed, timed out or another operation was running; null when the service was lost.
    /// </summary>
    private static bool? RunJob(string startAction, string id = "")
    {
        var started = Send(startAction, id);
        if (started is not string jobId)
            return started is false ? false : null;
        if (jobId == "Busy")
            return false;

        var deadline = Environment.TickCount64 + Config.JobPollTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            var status = Send("GetJobStatus", jobId) as string;
            if (status == null)
                return null;
            if (status != LongOperationJobManager.StatusRunning)
                return status == LongOperationJobManager.StatusSucceeded;
            Thread.Sleep(Config.JobPollIntervalMs);
        }
        return false;
    }

    private static bool? SendBool(string action, string id = "", bool? enable = null) => Send(action, id, enable) as bool?;

    private static object? Send(string action, string id = "", bool? enable = null, int timeoutMs = Config.PipeConnectTimeoutMs)
    {
        using var client = new PipeClient(timeoutMs);
        return client.SendRequest(new RegistryMessageID { Action = action, ID = id, Enable = enable });
    }
}
