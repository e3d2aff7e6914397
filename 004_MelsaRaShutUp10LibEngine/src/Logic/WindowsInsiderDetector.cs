using MelsaRa.ShutUp10.Lib.Engine.WinSys;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// Tells whether this Windows takes part in the Windows Insider Program.
    /// </summary>
    public static class WindowsInsiderDetector
    {
        private const string ApplicabilityKey = "SOFTWARE\\Microsoft\\WindowsSelfHost\\Applicability";

        /// <summary>
        /// True when the Insider enrolment in the registry names a channel or has preview builds
        /// or flighting switched on.
        /// </summary>
        public static bool IsParticipating()
        {
            var key = new RegKey(RegKeyType.LocalMachine, ApplicabilityKey);
            try
            {
                if (OORegistry.GetValue(key, "BranchName") is string branch && branch.Trim().Length > 0)
                    return true;
                return IsOn(OORegistry.GetValue(key, "EnablePreviewBuilds")) || IsOn(OORegistry.GetValue(key, "IsBuildFlightingEnabled"));
            }
            catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
                return false;
            }
        }

        private static bool IsOn(object? value) => value is int number && number != 0;
    }

    /// <summary>
    /// Settings that keep an enrolled Windows from receiving Insider builds: limiting diagnostic
    /// data (Insider builds need optional diagnostic data), disabling the diagnostic data service,
    /// disabling automatic updates and the preview-build policies.
    /// </summary>
    public static class WindowsInsiderConflicts
    {
        private static readonly (string Key, string? ValueName)[] ConflictingValues =
        {
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection", "AllowTelemetry"),
            ("SYSTEM\\CurrentControlSet\\Services\\DiagTrack", "Start"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "NoAutoUpdate"),
            ("SOFTWARE\\Policies\\Microsoft\\Windows\\PreviewBuilds", null),
        };

        /// <summary>Whether a setting writes one of the values that block Insider builds.</summary>
        public static bool IsConflicting(SettingSet setting)
        {
            return setting.RegSettings.Any(r => r.RegistryKey?.RootKey == RegKeyType.LocalMachine
                && ConflictingValues.Any(c => string.Equals(r.RegistryKey.SubKey, c.Key, StringComparison.OrdinalIgnoreCase)
                    && (c.ValueName == null || string.Equals(r.ValueName, c.ValueName, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>Whether any conflicting setting is applied.</summary>
        public static bool IsBlocked(SettingCollection? settings) => GetEnabledConflictingSettings(settings).Count > 0;

        /// <summary>The conflicting settings that are applied.</summary>
        public static List<SettingSet> GetEnabledConflictingSettings(SettingCollection? settings)
        {
            return settings?.Where(s => s.Enabled == true && IsConflicting(s)).ToList() ?? new List<SettingSet>();
        }

        /// <summary>Whether any conflicting setting is currently not applied (relaxed for the Insider Program).</summary>
        public static bool AnyRelaxed(SettingCollection? settings)
        {
            return settings?.Any(s => s.Enabled == false && IsConflicting(s)) ?? false;
        }
    }
}
