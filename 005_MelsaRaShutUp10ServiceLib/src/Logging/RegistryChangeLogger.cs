using System.IO;
using System.Text;
using System.Text.Json;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Features;

namespace MelsaRa.ShutUp10.Service.Lib.Logging;

/// <summary>
/// Writes the registry-change (audit) log that the premium log dialog reads: one LogEntry as JSON
/// per line. Creating it also sets up the shared diagnostics logger Internals.Log. Entries are
/// written only while LoggingEnabled; diagnostic errors always reach the diagnostics log.
/// </summary>
public class RegistryChangeLogger : IDisposable
{
    /// <summary>
    /// Configures the diagnostics logger handed in and returns the path of the change log.
    /// </summary>
    public static Func<Logger, string>? ConfigureLogging { get; set; }

    private readonly object _lock = new();
    private readonly string _logFilePath;
    private bool _disposed;

    public bool LoggingEnabled { get; set; }

    public RegistryChangeLogger()
    {
        var logger = new Logger("Service");
        string? path = null;
        try
        {
            path = ConfigureLogging?.Invoke(logger);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Logging could not be configured: " + ex.Message);
        }
        // Without a configured path: the engine's logging folder.
        _logFilePath = path ?? Path.Combine(SharedConfig.LoggingPath, SharedGlobals.RegistryChangesLogFileName);
        Internals.Log = logger;
    }

    public void LogDiagnosticError(string message, Exception? exception = null)
    {
        if (exception != null)
            Internals.Log?.Error(exception, message);
        else
            Internals.Log?.Error(message);

        Write(LogEntryType.Service, "Log.DiagnosticError", null, ChangeSource.Service, LogEntryLevel.Error,
            new { Message = message, Exception = exception?.Message });
    }

    public void LogServiceStart() => Write(LogEntryType.Info, "Log.ServiceStarted", null, ChangeSource.Service, LogEntryLevel.Info);

    public void LogServiceStop() => Write(LogEntryType.Service, "Log.ServiceStopped", null, ChangeSource.Service, LogEntryLevel.Info);

    public void LogProfileEnforcementChange(bool enabled) =>
        Write(LogEntryType.Service, enabled ? "Log.ProfileEnforcementEnabled" : "Log.ProfileEnforcementDisabled", null, ChangeSource.Service, LogEntryLevel.Info);

    public void LogConfigurationReload() => Write(LogEntryType.Service, "Log.ConfigurationReloaded", null, ChangeSource.Service, LogEntryLevel.Info);

    public void LogRequestTiming(string settingId, long regWriteMs, long persistMs, long watcherMs) =>
        Write(LogEntryType.Service, "Log.RequestTiming", settingId, ChangeSource.Service, LogEntryLevel.Debug,
            new { RegistryWriteMs = regWriteMs, PersistMs = persistMs, WatcherMs = watcherMs });

    public void LogClientMessage(string? action, string id, bool? enable) =>
        Write(LogEntryType.Service, "Log.ClientRequest", null, ChangeSource.Manual, LogEntryLevel.Debug,
            new { Action = action, ID = id, Enable = enable });

    public void LogRegistryChange(string settingId, bool value)
    {
        var setting = Globals.SettingCollection?.ResolveById(settingId);
        var entryType = !value ? LogEntryType.SettingUndone
            : setting?.IsPolicy == true ? LogEntryType.PolicySettingApplied : LogEntryType.SettingApplied;
        Write(entryType, value ? "Log.SettingApplied" : "Log.SettingUndone", settingId, ChangeSource.Manual, LogEntryLevel.Info,
            new { Value = value }, setting?.IsForCurrentUser == true);
    }

    public void LogRegistryReset(string settingId)
    {
        var setting = Globals.SettingCollection?.ResolveById(settingId);
        Write(LogEntryType.SettingUndone, "Log.SettingReset", settingId, ChangeSource.Manual, LogEntryLevel.Info,
            null, setting?.IsForCurrentUser == true);
    }

    public void LogExternalChange(string settingId, string detail, bool isUserHive, string? userSid, string? userName) =>
        Write(LogEntryType.Change, "Log.ExternalChange", settingId, ChangeSource.External, LogEntryLevel.Warning,
            new { Detail = detail, UserSid = userSid, UserName = userName }, isUserHive);

    public void LogInstalledApplications(IEnumerable<InstalledApplication> applications)
    {
        foreach (var application in applications)
        {
            Write(LogEntryType.Application, "Log.InstalledApplicationDetected", null, ChangeSource.Service, LogEntryLevel.Info,
                new { ApplicationName = application.Name, Version = application.Version });
        }
    }

    /// <summary>
    /// Empties the log, whether or not logging is enabled.
    /// </summary>
    public void ClearAllEntries()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(_logFilePath))
                    File.WriteAllText(_logFilePath, string.Empty);
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug(ex, "Could not clear the change log {0}", _logFilePath);
            }
        }
    }

    private void Write(LogEntryType entryType, string messageKey, string? settingId, ChangeSource source, LogEntryLevel level,
        object? additionalData = null, bool isUserHive = false)
    {
        if (!LoggingEnabled)
            return;

        var entry = new LogEntry
        {
            Timestamp = DateTime.UtcNow,
            EntryType = entryType,
            MessageKey = messageKey,
            SettingId = settingId,
            Source = source,
            Level = level,
            IsUserHive = isUserHive,
            AdditionalData = additionalData == null ? null : JsonSerializer.Serialize(additionalData)
        };

        lock (_lock)
        {
            if (_disposed)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
                File.AppendAllText(_logFilePath, JsonSerializer.Serialize(entry) + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug(ex, "Could not write to the change log {0}", _logFilePath);
            }
        }
    }

    /// <summary>
    /// Removes NUL characters (left by an interrupted write) and the blank lines they leave from a
    /// JSON-lines file. Returns the number of remaining lines when it repaired the file, null when
    /// there was nothing to repair.
    /// </summary>
    public static int? RepairNulCorruption(string path)
    {
        if (!File.Exists(path))
            return null;

        var text = File.ReadAllText(path, Encoding.UTF8);
        if (text.IndexOf('\0') < 0)
            return null;

        var lines = text.Replace("\0", string.Empty)
            .Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToArray();
        ReplaceFileContents(path, lines);
        return lines.Length;
    }

    /// <summary>
    /// Rewrites the file through a temporary file beside it, so a crash leaves the old or the new
    /// content, never a mix.
    /// </summary>
    public static void ReplaceFileContents(string path, string[] lines)
    {
        var tempPath = path + ".tmp";
        File.WriteAllLines(tempPath, lines, new UTF8Encoding(false));
        File.Move(tempPath, path, true);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}
