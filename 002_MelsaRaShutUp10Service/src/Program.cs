using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using MelsaRa.Shared.Lib.Base.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace MelsaRa.ShutUp10.Service;

static class Program
{
    public static bool IsInteractive;

    private static int Main(string[] args)
    {
        var totalStopwatch = Stopwatch.StartNew();

        // Catch any exception the service host swallows, so failures are
        // recorded in the diagnostics log and the Windows Event Log instead
        // of vanishing silently.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        try
        {
            // Configure logging with the dedicated service diagnostics log file
            // so service-host lifecycle events (start/stop, crashes) are recorded
            // in addition to the core library logging.
            RegistryChangeLogger.ConfigureLogging = logger =>
            {
                var logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "OO Software",
                    "OO ShutUp10",
                    "Logs");

                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every configuration is harmless.
                Directory.CreateDirectory(logDirectory);

                logger.ConfigureLog4Net(
                    logDirectory,
                    Config.ServiceDiagnosticsLogFileName,
                    5,
                    "10MB");

                // The returned path is the registry-change log in the same folder, a separate file
                // from the diagnostics log configured above.
                return Path.Combine(logDirectory, MelsaRa.ShutUp10.Lib.Engine.Config.SharedGlobals.RegistryChangesLogFileName);
            };

            // The null-conditional call skips logging while Internals.Log is not set, so early
            // messages before logging exists are dropped rather than throwing.
            Internals.Log?.Debug("Main: starting service host (elapsed {0}ms)", totalStopwatch.ElapsedMilliseconds);

            // UseWindowsService() makes the process report to the Service Control
            // Manager when started as a service and is a no-op when started from
            // a console, preserving Ctrl+C support for interactive debugging.
            IHost host = Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = Config.ServiceName;
                })
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<TALVIRA10Service>();
                })
                .Build();

            // Blocks until the host stops, through a service stop or Ctrl+C. Exit code 0 follows
            // only a normal return.
            host.Run();

            Internals.Log?.Debug("Main: host stopped normally");
            return 0;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "Severe Error - Service will terminate");
            // Exit code 1 distinguishes a host failure from the normal exit 0.
            return 1;
        }
    }

    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception. The cast then yields null and LogFatal writes
        // the placeholder text instead.
        LogFatal("Unhandled exception on a background thread - the service process will terminate.", e.ExceptionObject as Exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Observe it so the runtime does not escalate, but record it: a faulted
        // background task means some feature silently stopped working.
        e.SetObserved();
        LogFatal("Unobserved task exception (observed and suppressed - the service keeps running).", e.Exception);
    }

    /// <summary>
    /// Writes to the log and the event log independently: a failure in one never stops the other.
    /// Nothing escapes to the caller, which runs inside the runtime's exception events.
    /// </summary>
    private static void LogFatal(string message, Exception? exception)
    {
        try
        {
            if (exception is not null)
            {
                Internals.Log?.Error(exception, message);
            }
            else
            {
                Internals.Log?.Error(message);
            }
        }
        catch
        {
            // Logging must never throw from the unhandled-exception handler.
        }

        try
        {
            // The event source is the service name. The full exception text, including its stack
            // trace, follows the message on a new line.
            EventLog.WriteEntry(Config.ServiceName, message + Environment.NewLine + (exception?.ToString() ?? "(no exception object)"), EventLogEntryType.Error);
        }
        catch
        {
            // The Event Log source may not exist yet; diagnostics file logging above still applies.
        }
    }

    private static void DisplayUsage()
    {
        Console.WriteLine(
            "USAGE: {0} [/install|/uninstall]",
            Config.ServiceExeFileName);

        Console.WriteLine("/install:   Install service");
        Console.WriteLine("/uninstall: Uninstall service");

        Console.WriteLine();
    }
}
