using System.Diagnostics;

namespace MelsaRa.ShutUp10.Service.Lib.Jobs;

/// <summary>
/// Runs one long operation at a time off the pipe thread and answers its status by job ID.
/// A job still running after the time limit is reported as timed out and no longer blocks a new
/// job.
/// </summary>
public class LongOperationJobManager
{
    public const string StatusRunning = "Running";
    public const string StatusSucceeded = "Succeeded";
    public const string StatusFailed = "Failed";
    public const string StatusTimedOut = "TimedOut";
    public const string StatusUnknown = "Unknown";

    public static Action<string, Exception?>? DiagnosticsLogger { get; set; }

    private sealed class Job
    {
        public required string Name { get; init; }
        public Stopwatch Elapsed { get; } = Stopwatch.StartNew();
        public string Status { get; set; } = StatusRunning;
        public bool TimeoutReported { get; set; }
    }

    private readonly int _timeoutMs;
    private readonly object _lock = new();
    private readonly Dictionary<string, Job> _jobs = new();
    private Job? _current;

    public LongOperationJobManager(int timeoutMs)
    {
        _timeoutMs = timeoutMs;
    }

    /// <summary>
    /// Starts the job and returns its ID, or null when another job is still running.
    /// </summary>
    public string? TryStartJob(string jobName, Func<bool> work)
    {
        Job job;
        string jobId;
        lock (_lock)
        {
            if (_current != null && GetStatusUnsafe(_current) == StatusRunning)
                return null;

            jobId = Guid.NewGuid().ToString("N");
            job = new Job { Name = jobName };
            _jobs[jobId] = job;
            _current = job;
        }

        Task.Run(() =>
        {
            string status;
            try
            {
                status = work() ? StatusSucceeded : StatusFailed;
            }
            catch (Exception ex)
            {
                status = StatusFailed;
                DiagnosticsLogger?.Invoke($"Job {jobName} failed with an exception", ex);
            }
            lock (_lock)
            {
                job.Status = status;
            }
        });
        return jobId;
    }

    /// <summary>
    /// Running, Succeeded, Failed, TimedOut, or Unknown for an ID this manager never handed out.
    /// </summary>
    public string GetStatus(string jobId)
    {
        lock (_lock)
        {
            return jobId != null && _jobs.TryGetValue(jobId, out var job) ? GetStatusUnsafe(job) : StatusUnknown;
        }
    }

    private string GetStatusUnsafe(Job job)
    {
        if (job.Status != StatusRunning || job.Elapsed.ElapsedMilliseconds <= _timeoutMs)
            return job.Status;

        if (!job.TimeoutReported)
        {
            job.TimeoutReported = true;
            DiagnosticsLogger?.Invoke($"Job {job.Name} did not finish within {_timeoutMs} ms", null);
        }
        return StatusTimedOut;
    }
}
