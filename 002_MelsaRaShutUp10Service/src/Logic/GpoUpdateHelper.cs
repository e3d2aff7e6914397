using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Service.Logic
{
    /// <summary>
    /// Provides helper methods for triggering GPO updates via gpupdate.exe
    /// </summary>
    internal static class GpoUpdateHelper
    {
        // Semaphore to prevent concurrent gpupdate invocations
        static private readonly SemaphoreSlim _gpupdateSemaphore = new SemaphoreSlim(1, 1);
        
        // Default timeout for gpupdate execution (30 seconds)
        private const int DefaultTimeoutSeconds = 30;

        /// <summary>
        /// Executes gpupdate /force to refresh Group Policy and apply changes immediately
        /// </summary>
        /// <param name="scope">Optional parameter to specify scope: "User", "Computer", or null for both</param>
        /// <param name="timeoutSeconds">Maximum time to wait for gpupdate completion</param>
        /// <returns>True if gpupdate was executed successfully, false otherwise</returns>
        static public async Task<bool> ExecuteGpupdateAsync(string? scope = null, int timeoutSeconds = DefaultTimeoutSeconds)
        {
            // Validate timeout
            if (timeoutSeconds <= 0)
            {
                // A zero or negative value would make the timeout token below cancel at once or
                // throw, so the default is used instead.
                Internals.Log?.Debug("Invalid timeout {0} seconds, using default {1}", timeoutSeconds, DefaultTimeoutSeconds);
                timeoutSeconds = DefaultTimeoutSeconds;
            }

            // Try to acquire the semaphore - skip if already running
            if (!await _gpupdateSemaphore.WaitAsync(0))
            {
                // WaitAsync(0) does not wait. A call that arrives while another run holds the
                // semaphore returns here at once, and the caller cannot tell this skip from a
                // completed refresh.
                Internals.Log?.Debug("GPO update already in progress, skipping duplicate request");
                return true; // Return true to avoid error handling for intentional skip
            }

            // The semaphore is acquired outside this try, so the finally below releases it only
            // when this call holds it.
            try
            {
                Internals.Log?.Debug("Starting GPO update via gpupdate /force (scope: {0})", scope ?? "Both");

                // Build the gpupdate command
                string arguments = "/c gpupdate /force";
                
                // Add scope if specified
                if (!string.IsNullOrEmpty(scope))
                {
                    // Validate scope value
                    if (scope.Equals("User", StringComparison.OrdinalIgnoreCase) || 
                        scope.Equals("Computer", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the two accepted words reach the command line, in the caller's
                        // casing. For example, "user" gives "/c gpupdate /force /target:user".
                        arguments += $" /target:{scope}";
                    }
                    else
                    {
                        Internals.Log?.Debug("Invalid GPO scope '{0}'. Valid values: User, Computer. Updating both scopes.", scope);
                    }
                }

                // Redirecting output requires UseShellExecute to be false.
                var processInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Environment.SystemDirectory
                };

                using var process = Process.Start(processInfo);
                if (process == null)
                {
                    Internals.Log?.Debug("Failed to start gpupdate process");
                    return false;
                }

                // Create timeout cancellation token
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));

                try
                {
                    // Read output and error asynchronously while waiting for completion
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();

                    // On timeout this throws OperationCanceledException, which is handled below,
                    // and the pending reads are abandoned.
                    await process.WaitForExitAsync(timeoutCts.Token);

                    string output = await outputTask;
                    string error = await errorTask;

                    // Only exit code 0 counts as success. Any other code returns false after
                    // stderr and stdout are logged.
                    if (process.ExitCode == 0)
                    {
                        Internals.Log?.Debug("GPO update completed successfully (exit code: {0})", process.ExitCode);
                        if (!string.IsNullOrWhiteSpace(output))
                        {
                            Internals.Log?.Debug("gpupdate output: {0}", output.Trim());
                        }
                        return true;
                    }
                    else
                    {
                        Internals.Log?.Debug("GPO update failed with exit code: {0}", process.ExitCode);
                        if (!string.IsNullOrWhiteSpace(error))
                        {
                            Internals.Log?.Debug("gpupdate error: {0}", error.Trim());
                        }
                        if (!string.IsNullOrWhiteSpace(output))
                        {
                            Internals.Log?.Debug("gpupdate output: {0}", output.Trim());
                        }
                        return false;
                    }
                }
                catch (OperationCanceledException)
                {
                    Internals.Log?.Debug("GPO update timed out after {0} seconds. Terminating process.", timeoutSeconds);
                    try
                    {
                        // The process can still exit between cancellation and this check. Kill
                        // failures are logged, not rethrown.
                        if (!process.HasExited)
                        {
                            // cmd.exe runs gpupdate as a child, so killing only cmd.exe would
                            // leave gpupdate running.
                            process.Kill(entireProcessTree: true);
                        }
                    }
                    catch (Exception killEx)
                    {
                        Internals.Log?.Debug(killEx, "Error terminating gpupdate process after timeout");
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug(ex, "Unexpected error executing gpupdate");
                return false;
            }
            finally
            {
                // Reached on every path after acquisition, including timeouts and unexpected
                // errors, so later calls are not skipped forever.
                _gpupdateSemaphore.Release();
            }
        }

        /// <summary>
        /// Executes gpupdate /force synchronously (blocking call)
        /// </summary>
        /// <param name="scope">Optional parameter to specify scope: "User", "Computer", or null for both</param>
        /// <param name="timeoutSeconds">Maximum time to wait for gpupdate completion</param>
        /// <returns>True if gpupdate was executed successfully, false otherwise</returns>
        static public bool ExecuteGpupdate(string? scope = null, int timeoutSeconds = DefaultTimeoutSeconds)
        {
            try
            {
                // Blocks the calling thread for up to the timeout. Any exception becomes false
                // instead of reaching the caller.
                return ExecuteGpupdateAsync(scope, timeoutSeconds).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug(ex, "Error executing synchronous gpupdate");
                return false;
            }
        }
    }
}
