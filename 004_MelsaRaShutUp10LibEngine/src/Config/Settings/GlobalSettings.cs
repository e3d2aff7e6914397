using MelsaRa.License.SharedLib.Data;
using MelsaRa.ShutUp10.Lib.Engine.WinSys;
using System;
using System.Collections.Generic;

namespace MelsaRa.ShutUp10.Lib.Engine.Config.Settings
{
    /// <summary>
    /// Machine-wide settings shared by the app and the service, kept in one file under
    /// CommonApplicationData by GlobalSettingsManager.
    /// </summary>
    public class GlobalSettings
    {
        public const bool DefaultProfileDeviationDetectionEnabled = true;
        public const bool DefaultAutoReapplyEnabled = true;

        public bool RegistryChangeLoggingEnabled { get; set; } = true;

        public bool? ProfileDeviationDetectionEnabled { get; set; }

        public bool? MonitorSettingsChangesEnabled { get; set; }

        public bool? AutoReapplyEnabled { get; set; }

        public bool ProfileEnforcementEnabled { get; set; }

        public EnforcementMode ProfileEnforcementMode { get; set; } = EnforcementMode.OnlyEnabled;

        public int SmartEnforcementDelaySeconds { get; set; } = 30;

        public bool AcceptExternalChanges { get; set; }

        public bool HybridModeEnabled { get; set; }

        public List<string> HybridModeSuppressedSettings { get; set; } = new();

        /// <summary>The settings the service keeps at these values.</summary>
        public List<EnforcedSettingEntry> EnforcedSettings { get; set; } = new();

        public List<BlockedSettingEntry> BlockedSettings { get; set; } = new();

        public List<TamperProtectedSettingEntry> TamperProtectedSettings { get; set; } = new();

        public NotificationSettings NotificationSettings { get; set; } = new();

        public UpdateCheck UpdateCheck { get; set; } = new();

        public string? License { get; set; }

        /// <summary>Whether the service refreshes group policy after policy writes.</summary>
        public bool GpoUpdateEnabled { get; set; } = true;

        /// <summary>
        /// Replaces values older versions wrote and this one no longer uses, and fills lists a file
        /// left empty. Returns whether anything changed.
        /// </summary>
        public bool MigrateObsoleteValues()
        {
            bool changed = false;
            if (ProfileEnforcementMode == EnforcementMode.Smart || !Enum.IsDefined(ProfileEnforcementMode))
            {
                ProfileEnforcementMode = EnforcementMode.OnlyEnabled;
                changed = true;
            }
            if (HybridModeSuppressedSettings == null) { HybridModeSuppressedSettings = new(); changed = true; }
            if (EnforcedSettings == null) { EnforcedSettings = new(); changed = true; }
            if (BlockedSettings == null) { BlockedSettings = new(); changed = true; }
            if (TamperProtectedSettings == null) { TamperProtectedSettings = new(); changed = true; }
            if (NotificationSettings == null) { NotificationSettings = new(); changed = true; }
            if (UpdateCheck == null) { UpdateCheck = new(); changed = true; }
            return changed;
        }
    }

    /// <summary>
    /// Which drifted settings the service puts back. Names used by different callers for the same
    /// mode are aliases; Smart is retired and only still defined.
    /// </summary>
    public enum EnforcementMode
    {
        Off = 0,
        /// <summary>Only settings expected to be on are put back.</summary>
        OnlyEnabled = 1,
        ManualOnly = OnlyEnabled,
        /// <summary>Every enforced setting is put back.</summary>
        All = 2,
        Full = All,
        Smart = 3
    }

    /// <summary>How the app starts with Windows. Names used by different callers are aliases.</summary>
    public enum AutostartMode
    {
        Disabled = 0,
        None = Disabled,
        CurrentUser = 1,
        User = CurrentUser,
        AllUsers = 2,
        Admin = AllUsers
    }

    /// <summary>Whose settings an operation looks at.</summary>
    public enum SettingsScope
    {
        CurrentUser,
        AllUsers
    }

    /// <summary>One setting the service enforces, with the value it keeps.</summary>
    public class EnforcedSettingEntry
    {
        public string ID { get; set; } = string.Empty;

        public bool Value { get; set; }
    }

    /// <summary>A setting Windows refused to write on a given build.</summary>
    public class BlockedSettingEntry
    {
        public string ID { get; set; } = string.Empty;

        public string OSBuild { get; set; } = string.Empty;

        public RegistryWriteFailureKind Kind { get; set; }

        public string? Detail { get; set; }

        public DateTime FirstRefusedUtc { get; set; }
    }

    /// <summary>A setting Defender Tamper Protection reverted, with the back-off state.</summary>
    public class TamperProtectedSettingEntry
    {
        public string ID { get; set; } = string.Empty;

        public string OSBuild { get; set; } = string.Empty;

        public string? Detail { get; set; }

        public int RevertCount { get; set; }

        public DateTime LastRevertUtc { get; set; }

        /// <summary>The last retry; a revert counts only after one.</summary>
        public DateTime LastAttemptUtc { get; set; }

        public DateTime NextAttemptUtc { get; set; }

        /// <summary>Set when the retries are given up.</summary>
        public bool Abandoned { get; set; }
    }

    /// <summary>How the app notifies about settings the service put back.</summary>
    public class NotificationSettings : ICloneable
    {
        public bool Enabled { get; set; } = true;

        public int AggregationIntervalSeconds { get; set; } = 30;

        public int SuppressionThreshold { get; set; } = 5;

        public int SuppressionWindowMinutes { get; set; } = 60;

        public bool PersistNotificationHistory { get; set; } = true;

        public int PerSettingCooldownMinutes { get; set; } = 60;

        public object Clone() => MemberwiseClone();
    }
}
