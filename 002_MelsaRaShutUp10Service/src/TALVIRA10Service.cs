/*
 * Runs a server as a hosted service for the generic host. StartAsync starts the shared server and
 * lets any startup failure reach the host; after that it tries to set a delayed auto-start, where
 * failure is only logged. StopAsync and Dispose both stop the same server and keep its errors from
 * escaping.
 */
using Microsoft.Extensions.Hosting;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.Service.Lib.Service;
using MelsaRa.ShutUp10.Service.Logic;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaRa.ShutUp10.Service;

public sealed class TALVIRA10Service : IHostedService, IDisposable
{
    /// <summary>
    /// One server instance is shared by StartAsync, StopAsync and Dispose, so Stop can run twice.
    /// </summary>
    private readonly Server _server = new();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Checking before any work means a cancelled start never starts the server.
        cancellationToken.ThrowIfCancellationRequested();
        var totalStopwatch = Stopwatch.StartNew();
        Internals.Log?.Debug("TALVIRA10Service.StartAsync: beginning server startup");

        try
        {
            _server.Start();
        }
        catch (Exception ex)
        {
            Internals.Log?.Error(ex, "TALVIRA10Service.StartAsync: server startup failed");
            // Rethrowing lets the host see the failure, and the auto-start delay step is skipped.
            throw;
        }

        totalStopwatch.Stop();
        Internals.Log?.Debug("TALVIRA10Service.StartAsync: server started in {0}ms", totalStopwatch.ElapsedMilliseconds);

        // Ensure delayed auto-start for the service.
        try
        {
            // The server is already running here, so a failure is logged and startup still
            // succeeds.
            ServiceHelper.TryEnsureAutoStartDelay(Config.ServiceName, Config.AutoStartDelayMs);
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug(ex, "TALVIRA10Service.StartAsync: could not ensure AutoStartDelay");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {

        var totalStopwatch = Stopwatch.StartNew();
        Internals.Log?.Debug("TALVIRA10Service.StopAsync: stopping server");

        try
        {
            _server.Stop();
        }
        catch (Exception ex)
        {
            // The error is logged, not rethrown, so StopAsync always returns a completed task.
            Internals.Log?.Error(ex, "TALVIRA10Service.StopAsync: error during server shutdown");
        }

        totalStopwatch.Stop();
        Internals.Log?.Debug("TALVIRA10Service.StopAsync: server stopped in {0}ms", totalStopwatch.ElapsedMilliseconds);

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        try
        {
            _server.Stop();
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug(ex, "TALVIRA10Service.Dispose: suppressed exception during cleanup");
        }
    }

    /// <summary>
    /// Only logs; it changes nothing.
    /// </summary>
    public void InstallService()
    {
        Internals.Log?.Debug("Installing service");
    }

    public void UninstallService()
    {
        Internals.Log?.Debug("Uninstalling service");
    }
}
