using Microsoft.Win32;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Linq;

namespace MelsaRa.ShutUp10.Lib.Engine.SecureBootCertificates
{
    /// <summary>Where the replacement of the 2011 Secure Boot certificates by the 2023 ones stands.</summary>
    public enum SecureBootCertificateStatus
    {
        Unknown,
        SecureBootDisabled,
        Updated,
        UpdateRequired,
        UpdatePending,
        UpdatePendingWithError,
        UpdateFailed
    }

    /// <summary>The Secure Boot status as sent by the service (serialised as JSON).</summary>
    public class SecureBootStatus
    {
        public bool? SecureBootEnabled { get; set; }

        public SecureBootCertificateStatus Status { get; set; }

        /// <summary>Servicing\UEFICA2023Status: NotStarted, InProgress or Updated.</summary>
        public string? UpdateStatus { get; set; }

        /// <summary>Servicing\UEFICA2023Error; 2 means a file was not found.</summary>
        public int? UpdateError { get; set; }

        /// <summary>Servicing\WindowsUEFICA2023Capable: 0 not in DB, 1 in DB, 2 in DB and booting with it.</summary>
        public int? Capable { get; set; }

        /// <summary>SecureBoot\AvailableUpdates: bit mask of pending servicing steps.</summary>
        public int? AvailableUpdates { get; set; }

        /// <summary>Whether reading the registry was refused (needs an administrator).</summary>
        public bool AccessDenied { get; set; }

        public int? LastEventId { get; set; }

        public DateTime? LastEventTimeUtc { get; set; }

        public string? LastEventMessage { get; set; }

        /// <summary>Both the "update required" (1801) and the "updated" (1808) event were logged.</summary>
        public bool BothEventsPresent { get; set; }

        public string? EventLogError { get; set; }
    }

    /// <summary>What the Secure Boot servicing registry values say.</summary>
    internal class SecureBootRegistryData
    {
        public string? UpdateStatus { get; set; }
        public int? UpdateError { get; set; }
        public int? Capable { get; set; }
        public int? AvailableUpdates { get; set; }
    }

    /// <summary>The latest Secure Boot certificate event of the System log.</summary>
    internal class SecureBootEventData
    {
        public int? LastEventId { get; set; }
        public DateTime? LastEventTimeUtc { get; set; }
        public string? LastEventMessage { get; set; }
        public bool UpdateRequiredEventPresent { get; set; }
        public bool UpdatedEventPresent { get; set; }
    }

    /// <summary>Reads SecureBoot\State\UEFISecureBootEnabled: whether UEFI Secure Boot is on, null when not known.</summary>
    public class WindowsSecureBootChecker
    {
        internal bool? IsSecureBootEnabled()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", false);
            return key?.GetValue("UEFISecureBootEnabled") is int value ? value == 1 : null;
        }
    }

    /// <summary>Reads the certificate servicing values Windows keeps under Control\SecureBoot.</summary>
    public class WindowsSecureBootRegistryReader
    {
        private const string SecureBootKey = @"SYSTEM\CurrentControlSet\Control\SecureBoot";

        internal SecureBootRegistryData Read()
        {
            var data = new SecureBootRegistryData();
            using (var key = Registry.LocalMachine.OpenSubKey(SecureBootKey, false))
                data.AvailableUpdates = key?.GetValue("AvailableUpdates") as int?;
            using (var servicing = Registry.LocalMachine.OpenSubKey(SecureBootKey + @"\Servicing", false))
            {
                data.UpdateStatus = servicing?.GetValue("UEFICA2023Status") as string;
                data.UpdateError = servicing?.GetValue("UEFICA2023Error") as int?;
                data.Capable = servicing?.GetValue("WindowsUEFICA2023Capable") as int?;
            }
            return data;
        }
    }

    /// <summary>
    /// Reads the Secure Boot certificate events of the System log: 1801 (the certificates need to
    /// be updated) and 1808 (the certificates were updated). Windows only.
    /// </summary>
    public class WindowsSecureBootEventLogReader
    {
        internal const int UpdateRequiredEventId = 1801;
        internal const int UpdatedEventId = 1808;

        internal SecureBootEventData Read()
        {
            var data = new SecureBootEventData();
            var query = new EventLogQuery("System", PathType.LogName,
                $"*[System[(EventID={UpdateRequiredEventId} or EventID={UpdatedEventId})]]") { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            for (EventRecord? record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
            {
                using (record)
                {
                    if (data.LastEventId == null)
                    {
                        data.LastEventId = record.Id;
                        data.LastEventTimeUtc = record.TimeCreated?.ToUniversalTime();
                        data.LastEventMessage = record.FormatDescription();
                    }
                    data.UpdateRequiredEventPresent |= record.Id == UpdateRequiredEventId;
                    data.UpdatedEventPresent |= record.Id == UpdatedEventId;
                }
            }
            return data;
        }
    }

    /// <summary>
    /// Combines Secure Boot state, servicing registry values and events into one status. An event
    /// log that cannot be read (or does not exist, off Windows) is noted in EventLogError; other
    /// reader failures than a refused registry read are left to the caller.
    /// </summary>
    public class SecureBootStatusProvider
    {
        private readonly WindowsSecureBootChecker _checker;
        private readonly WindowsSecureBootRegistryReader _registryReader;
        private readonly WindowsSecureBootEventLogReader _eventLogReader;

        public SecureBootStatusProvider(WindowsSecureBootChecker checker, WindowsSecureBootRegistryReader registryReader, WindowsSecureBootEventLogReader eventLogReader)
        {
            _checker = checker;
            _registryReader = registryReader;
            _eventLogReader = eventLogReader;
        }

        public SecureBootStatus GetStatus()
        {
            var status = new SecureBootStatus();
            SecureBootRegistryData registry;
            try
            {
                status.SecureBootEnabled = _checker.IsSecureBootEnabled();
                registry = _registryReader.Read();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                status.AccessDenied = true;
                status.Status = SecureBootCertificateStatus.Unknown;
                return status;
            }
            status.UpdateStatus = registry.UpdateStatus;
            status.UpdateError = registry.UpdateError;
            status.Capable = registry.Capable;
            status.AvailableUpdates = registry.AvailableUpdates;

            SecureBootEventData? events = null;
            try
            {
                events = _eventLogReader.Read();
            }
            catch (Exception ex) when (ex is EventLogException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
            {
                status.EventLogError = ex.Message;
            }
            if (events != null)
            {
                status.LastEventId = events.LastEventId;
                status.LastEventTimeUtc = events.LastEventTimeUtc;
                status.LastEventMessage = events.LastEventMessage;
                status.BothEventsPresent = events.UpdateRequiredEventPresent && events.UpdatedEventPresent;
            }

            status.Status = Evaluate(status);
            return status;
        }

        private static SecureBootCertificateStatus Evaluate(SecureBootStatus s)
        {
            if (s.SecureBootEnabled == false)
                return SecureBootCertificateStatus.SecureBootDisabled;
            bool hasError = s.UpdateError.HasValue && s.UpdateError.Value != 0;
            if (string.Equals(s.UpdateStatus, "Updated", StringComparison.OrdinalIgnoreCase) || s.Capable == 2)
                return SecureBootCertificateStatus.Updated;
            if (string.Equals(s.UpdateStatus, "InProgress", StringComparison.OrdinalIgnoreCase))
                return hasError ? SecureBootCertificateStatus.UpdatePendingWithError : SecureBootCertificateStatus.UpdatePending;
            if (hasError)
                return SecureBootCertificateStatus.UpdateFailed;
            if (string.Equals(s.UpdateStatus, "NotStarted", StringComparison.OrdinalIgnoreCase) || s.Capable == 0
                || s.LastEventId == WindowsSecureBootEventLogReader.UpdateRequiredEventId)
                return SecureBootCertificateStatus.UpdateRequired;
            if (s.LastEventId == WindowsSecureBootEventLogReader.UpdatedEventId)
                return SecureBootCertificateStatus.Updated;
            return SecureBootCertificateStatus.Unknown;
        }
    }
}
