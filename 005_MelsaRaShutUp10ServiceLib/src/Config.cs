namespace MelsaRa.ShutUp10.Service.Lib;

/// <summary>
/// Names and time limits shared by the service and its clients.
/// </summary>
public static class Config
{
    public const string ServiceName = "MelsaRaShutUp10Service";
    public const string ServiceDisplayName = "MelsaRa ShutUp10 Service";
    public const string ServiceDescription = "Applies the privacy settings chosen in ShutUp10 and keeps them in place when Windows changes them back.";
    public const string ServiceExeFileName = "MelsaRa.ShutUp10.Service.exe";
    public const string ServiceDiagnosticsLogFileName = "ServiceDiagnostics.log";

    /// <summary>
    /// Name of the pipe the service listens on. Settable so that a second server (e.g. in tests)
    /// can run beside an installed service.
    /// </summary>
    public static string PipeName { get; set; } = "MelsaRa.ShutUp10.Service";

    /// <summary>How long a client waits for the pipe to accept a connection.</summary>
    public const int PipeConnectTimeoutMs = 3000;
    /// <summary>How long the server waits for the request after a client connected.</summary>
    public const int PipeReadTimeoutMs = 5000;
    /// <summary>How long a client waits for the answer; covers the legacy synchronous actions.</summary>
    public const int PipeAnswerTimeoutMs = 180000;
    /// <summary>Connect timeout of the availability probe (Hello).</summary>
    public const int HelloTimeoutMs = 1000;

    /// <summary>Delayed auto-start: the time after boot within which the service may not run yet.</summary>
    public const int AutoStartDelayMs = 120000;
    public const int ServiceStartTimeoutMs = 30000;
    public const int ServiceStopThreadJoinTimeoutMs = 5000;

    public const int JobPollIntervalMs = 500;
    /// <summary>Longest a client polls a started job (the server gives up on a job after 10 minutes).</summary>
    public const int JobPollTimeoutMs = 660000;
}
