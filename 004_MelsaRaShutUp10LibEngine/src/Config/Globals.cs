using MelsaRa.ShutUp10.Lib.Engine.Features;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using System;
using System.Collections.Concurrent;

namespace MelsaRa.ShutUp10.Lib.Engine.Config
{
    /// <summary>
    /// Process-wide state of the engine shared by the app, the premium library and the service.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Names the user whose hive current-user keys are read and written in (HKEY_USERS\&lt;sid&gt;);
        /// null or an empty SID means HKEY_CURRENT_USER of this process.
        /// </summary>
        public static Func<string?>? GetCurrentUserSID { get; set; }

        public static GlobalSettingsManager GlobalSettingsManager { get; set; } = new GlobalSettingsManager();

        public static SettingCollection SettingCollection { get; set; } = new SettingCollection();

        public static DefenderTamperProtection TamperProtection { get; } = new DefenderTamperProtection();

        public static TamperProtectionBackoffTracker TamperProtectionBackoff { get; } = new TamperProtectionBackoffTracker();

        public static BlockedSettingsTracker BlockedSettingsTracker { get; } = new BlockedSettingsTracker();

        /// <summary>Whether the app reached the service at its last check.</summary>
        public static bool IsServiceAvailable { get; set; }

        /// <summary>
        /// When set, setting writes go through it instead of the registry (the app hands them to
        /// the service). Arguments: action ("SetEnabled" or "ResetToFactory"), setting ID, value.
        /// Returns true when written, false when refused, null when the service was unavailable.
        /// </summary>
        public static Func<string, string, bool?, bool?>? AlternativeApplyActionToRegistry { get; set; }

        /// <summary>Whether the last write through AlternativeApplyActionToRegistry found no service.</summary>
        public static bool LastApplyWasServiceUnavailable { get; set; }

        /// <summary>Settings refused by Windows in the last batch operation.</summary>
        public static int LastBatchRefusedCount { get; set; }

        /// <summary>IDs of settings with a user change still being written.</summary>
        public static ConcurrentDictionary<string, int> PendingUserChanges { get; } = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised after a setting's state was changed by this process: setting ID, previous state,
        /// new state.
        /// </summary>
        public static Action<string, bool?, bool?>? OnSettingStateChanged { get; set; }

        public static Action? OnSettingApplied { get; set; }

        public static Action<string>? OnLinkedSettingChanged { get; set; }

        public static Action<string>? OnUserSettingChangeCompleted { get; set; }

        public static Action? OnDeferredModeUIUpdate { get; set; }

        public static Action? OnEditModeFirstActivation { get; set; }
    }
}
