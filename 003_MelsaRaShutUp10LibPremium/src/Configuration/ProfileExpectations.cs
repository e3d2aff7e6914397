using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using System;
using System.Collections.Generic;

namespace MelsaRa.ShutUp10.Lib.Premium.Configuration
{
    /// <summary>
    /// Computes what the active profile expects for every catalog setting, and whether
    /// a concrete setting state deviates from that.
    /// </summary>
    public static class ProfileExpectations
    {
        /// <summary>
        /// Returns the expected state per setting ID. Stored settings come verbatim; any
        /// other catalog setting is expected <c>false</c> in a pure profile (a "true profile"
        /// applies only its own settings and leaves everything else off) but unspecified
        /// in a hybrid profile.
        /// </summary>
        public static Dictionary<string, bool?> Build(CustomProfile profile, SettingCollection settingCollection)
        {
            // Keys compare case-insensitively, matching the provider's ID sets and the tracker's
            // lookups.
            var result = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);

            foreach (var stored in profile.Settings)
            {
                // Entries without a name cannot be matched to a setting, so they are dropped.
                if (string.IsNullOrEmpty(stored.Name)) continue;
                // When a name appears more than once, the first entry wins. A stored null Value
                // counts as false.
                if (!result.ContainsKey(stored.Name)) result[stored.Name] = stored.Value.GetValueOrDefault();
            }

            // Only TrueProfile fills the gaps with false; with a null catalog the result holds
            // just the stored settings.
            if (profile.ApplicationMode == ProfileApplicationMode.TrueProfile && settingCollection != null)
            {
                foreach (var setting in settingCollection)
                {
                    if (setting?.ID == null) continue;
                    if (!result.ContainsKey(setting.ID)) result[setting.ID] = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Whether the setting's current state deviates from the expectation. Unspecified
        /// states never count as deviations, and settings inactive on this system are
        /// ignored as well.
        /// </summary>
        public static bool IsDeviation(SettingSet setting, bool? expected) =>
            setting != null && setting.Enabled.HasValue && setting.IsSettingActive && setting.Enabled.Value != expected.GetValueOrDefault();
    }
}
