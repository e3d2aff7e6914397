using System;

namespace MelsaRa.ShutUp10.Service.Logic.AutoReapply
{
    /// <summary>
    /// Represents a single auto-reapply event that occurred in the background service.
    /// </summary>
    internal class AutoReapplyEvent
    {
        /// <summary>
        /// Unique identifier for this event.
        /// </summary>
        public Guid EventId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// When the change was detected.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Registry key path that was modified.
        /// </summary>
        public string? RegistryKey { get; set; }

        /// <summary>
        /// Registry value name (null for key monitoring).
        /// </summary>
        public string? ValueName { get; set; }

        /// <summary>
        /// The expected value that should be set.
        /// </summary>
        public object? ExpectedValue { get; set; }

        /// <summary>
        /// The actual value that was detected (null if value was deleted).
        /// </summary>
        public object? DetectedValue { get; set; }

        /// <summary>
        /// The setting ID that needs re-application.
        /// </summary>
        public string SettingId { get; set; } = string.Empty;

        /// <summary>
        /// Whether the setting was successfully re-applied.
        /// </summary>
        public bool Reapplied { get; set; }

        /// <summary>
        /// The username of the user whose settings were checked (for interactive users).
        /// Null for per-machine (System) operations.
        /// </summary>
        public string? UserName { get; set; }

        /// <summary>
        /// Error message if re-application failed.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }
}
