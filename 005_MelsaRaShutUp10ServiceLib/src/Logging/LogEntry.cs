namespace MelsaRa.ShutUp10.Service.Lib.Logging;

/// <summary>
/// One line of the registry-change log: a JSON object per line (System.Text.Json defaults, enums
/// as numbers). MessageKey names a LogMessages resource.
/// </summary>
public class LogEntry
{
    public DateTime Timestamp { get; set; }
    public LogEntryType EntryType { get; set; }
    public string MessageKey { get; set; } = string.Empty;
    public string? AdditionalData { get; set; }
    public string? SettingId { get; set; }
    public ChangeSource Source { get; set; }
    public LogEntryLevel Level { get; set; }
    public bool IsUserHive { get; set; }
}

public enum LogEntryType
{
    Info,
    SettingApplied,
    SettingUndone,
    AutoReapplyPerformed,
    PolicySettingApplied,
    Change,
    ChangeApplied,
    ChangeFailed,
    ServiceChanged,
    Application,
    Windows,
    Privacy,
    Telemetry,
    Registry,
    Service,
    Task,
    VirtualMachine
}

public enum ChangeSource
{
    Unknown,
    Manual,
    Service,
    External
}

public enum LogEntryLevel
{
    Debug,
    Info,
    Warning,
    Error
}
