/*
 * Appends each auto-reapply event as one compact JSON line to a file under the common application
 * data folder, and can read back, clear and trim that file. One lock object serializes writing,
 * reading and clearing, so the cached entry count and the file contents change together. The count
 * is set lazily on the first write, incremented on each append and checked after every append so
 * the file keeps only the newest 1000 lines. The public methods other than the constructor log
 * failures at debug level and swallow them, except the null-argument check.
 */
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Service.Lib.Messaging;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MelsaRa.ShutUp10.Service.Logic.AutoReapply
{
    /// <summary>
    /// Logs auto-reapply events to JSONL (JSON Lines) format file.
    /// </summary>
    internal class AutoReapplyEventLogger : IDisposable
    {
        private readonly string _logFilePath;
        private bool _disposed;
        /// <summary>
        /// When the cached count goes above this, the oldest lines are dropped so exactly this many
        /// remain.
        /// </summary>
        private const int MaxLogEntries = 1000;
        private readonly object _lock = new object();
        // number of valid entries currently in the log file (-1 = not counted yet).
        // counted once lazily on first write instead of reading/parsing the whole up-to-1000-entry file twice per
        // event (once to count, once to append).
        private int _logEntryCount = -1;

        /// <summary>
        /// Initializes a new instance of the AutoReapplyEventLogger class.
        /// </summary>
        public AutoReapplyEventLogger()
        {
            // Use CommonApplicationData for system-wide storage
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "OO Software","OO ShutUp10", "AutoReapply");

            // Ensure log directory exists
            Directory.CreateDirectory(logDirectory);

            // The path is fixed at construction; every operation opens and closes the file per
            // call, so no handle is held between calls.
            _logFilePath = Path.Combine(logDirectory, SharedGlobals.AutoReapplyEventLogFileName);
            Internals.Log?.Debug("AutoReapplyEventLogger initialized: {0}", _logFilePath);
        }

        /// <summary>Logs a re-application event to the JSONL file.</summary>
        public void LogReapplicationEvent(AutoReapplyEvent eventData)
        {
            // This check sits outside the try block, so unlike I/O errors it reaches the caller.
            if (eventData == null)
                throw new ArgumentNullException(nameof(eventData));

            lock (_lock)
            {
                try
                {
                    // Unindented output keeps each event on a single line, which the JSONL format
                    // and the per-line parsing in ReadAllEvents depend on.
                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = false
                    };

                    var json = JsonSerializer.Serialize(eventData, options);

                    // Runs before the append so a first-time count covers only existing lines;
                    // counting afterwards and then incrementing would count the new line twice.
                    EnsureEntryCountInitialized();
                    File.AppendAllText(_logFilePath, json + Environment.NewLine, Encoding.UTF8);
                    // Tracks the file without re-reading it, e.g. 1000 counted lines plus this
                    // append gives 1001, which makes the next step trim.
                    _logEntryCount++;

                    TrimLogFileIfNeeded();
                    Internals.Log?.Debug("Logged auto-reapply event: {0}", eventData.EventId);
                }
                catch (Exception e)
                {
                    Internals.Log?.Debug(e, "Failed to log auto-reapply event");
                }
            }
        }

        /// <summary>Reads all events from the JSONL file.</summary>
        public System.Collections.Generic.List<AutoReapplyEvent> ReadAllEvents()
        {
            lock (_lock)
            {
                var events = new System.Collections.Generic.List<AutoReapplyEvent>();

                try
                {
                    if (!File.Exists(_logFilePath))
                        return events;

                    var lines = File.ReadAllLines(_logFilePath, Encoding.UTF8);

                    foreach (var line in lines)
                    {
                        // Strips NUL characters from both ends of a line; lines that still fail to
                        // parse are skipped one by one so a single bad line does not lose the
                        // rest.
                        var cleanLine = line.Trim('\0');

                        if (string.IsNullOrWhiteSpace(cleanLine))
                            continue;

                        try
                        {
                            var eventData = JsonSerializer.Deserialize<AutoReapplyEvent>(cleanLine);
                            if (eventData != null)
                                events.Add(eventData);
                        }
                        catch (Exception ex)
                        {
                            Internals.Log?.Debug(ex, "Failed to deserialize event line: {0}", cleanLine);
                        }
                    }
                }
                catch (Exception e)
                {
                    Internals.Log?.Debug(e, "Failed to read events from log file");
                }

                return events;
            }
        }

        /// <summary>Clears all events from the log file.</summary>
        public void ClearAllEvents()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_logFilePath))
                    {
                        File.Delete(_logFilePath);
                        Internals.Log?.Debug("Cleared all auto-reapply events");
                    }

                    // Set even when no file existed, so the next write does not count lines again.
                    _logEntryCount = 0;
                }
                catch (Exception e)
                {
                    Internals.Log?.Debug(e, "Failed to clear events log");
                }
            }
        }

        // must be called inside _lock. repairs a NUL-corrupt log in place first so the count and the
        // later rewrite see the recovered content rather than failing on invalid bytes.
        private void EnsureEntryCountInitialized()
        {
            // -1 is the "not counted yet" sentinel; any value 0 or above means the cache is valid.
            if (_logEntryCount >= 0)
                return;

            try
            {
                // When the repair helper returns a value, that value becomes the count and the
                // line scan below is skipped.
                var repaired = RegistryChangeLogger.RepairNulCorruption(_logFilePath);
                if (repaired.HasValue)
                {
                    _logEntryCount = repaired.Value;
                    return;
                }

                var count = 0;
                if (File.Exists(_logFilePath))
                {
                    // Every line counts, blank ones included, so the count can exceed the number
                    // of parseable events.
                    foreach (var _ in File.ReadLines(_logFilePath, Encoding.UTF8))
                        count++;
                }

                _logEntryCount = count;
            }
            catch (Exception e)
            {
                Internals.Log?.Debug(e, "Failed to count event log entries; starting from 0");
                _logEntryCount = 0;
            }
        }

        private void TrimLogFileIfNeeded()
        {
            try
            {
                // Comparing against the cached count avoids reading the whole file on ordinary
                // writes.
                if (_logEntryCount <= MaxLogEntries || !File.Exists(_logFilePath))
                    return;

                var lines = File.ReadAllLines(_logFilePath, Encoding.UTF8);
                if (lines.Length > MaxLogEntries)
                {
                    var linesToKeep = new string[MaxLogEntries];
                    // With 1001 lines this copies from index 1, keeping the newest 1000 and
                    // dropping the oldest.
                    Array.Copy(lines, lines.Length - MaxLogEntries, linesToKeep, 0, MaxLogEntries);
                    RegistryChangeLogger.ReplaceFileContents(_logFilePath, linesToKeep);
                    Internals.Log?.Debug("Trimmed event log to {0} entries", MaxLogEntries);
                }

                // Resynchronizes the cache with the real line count, e.g. a cached 1001 against an
                // 800-line file becomes 800.
                _logEntryCount = Math.Min(lines.Length, MaxLogEntries);
            }
            catch (Exception e)
            {
                Internals.Log?.Debug(e, "Failed to trim log file");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a flag is set here because the class keeps no open file or other unmanaged
        /// resource.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            _disposed = true;
        }

        ~AutoReapplyEventLogger()
        {
            Dispose(false);
        }
    }
}
