using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Properties;
using System;
using System.Collections.Generic;

namespace MelsaRa.ShutUp10.Lib.Premium.Configuration
{
    /// <summary>
    ///     Translates the persisted <see cref="ActiveProfileState"/> into the
    ///     texts the UI and the notifications show - keeps resource lookups and
    ///     convention knowledge in one place.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         The default profiles stand for a settings baseline that the user
    ///         typically tunes to their own situation. Describing them as a
    ///         "fully applied" state - or driving any decision from that
    ///         assumption - is therefore avoided; whenever the profile name
    ///         is unknown the texts point at a decision to be made instead.
    ///     </para>
    ///     <para>
    ///         The exact setting-to-setting coverage of a profile is determined
    ///         by <see cref="CountAppliedSettings"/> and shown as a separate
    ///         "N of M" hint - instead of colouring the status header itself.
    ///     </para>
    /// </remarks>
    public static class ActiveProfileDescriber
    {
        /// <summary>
        ///     Resolves the profile that is currently applied - a stored profile
        ///     (gone when <c>Null</c>) or the effective default profile.
        /// </summary>
        public static CustomProfile? ResolveActiveProfile(ActiveProfileState state,
                                                          CustomProfileManager? profileManager,
                                                          SettingCollection? settingCollection)
        {
            // Any missing dependency yields null, which callers treat like "no profile applied".
            if (state is null || !state.HasActiveProfile || profileManager is null || settingCollection is null)
                return null;

            // A stored id takes priority; the default type is only consulted when no id is
            // recorded.
            string? profileID = !string.IsNullOrEmpty(state.ActiveProfileId)
                ? state.ActiveProfileId
                : GetDefaultProfileIdForType(state.ActiveProfileDefaultType);

            // Type 2 maps to no id, so a "recommended and limited" default resolves to null here
            // even though it has a display name.
            return string.IsNullOrEmpty(profileID) ? null : profileManager.GetProfileIncludingDefaults(profileID, settingCollection);
        }

        /// <summary>     Friendly name of the profile that is currently applied; null when none can serve as reference. </summary>
        public static string? ResolveActiveProfileName(ActiveProfileState state,
                                                       CustomProfileManager? profileManager,
                                                       SettingCollection? settingCollection)
        {
            // For a default type the name comes from resources directly, so it is available even
            // when the profile itself cannot be resolved.
            if (state is null || !state.HasActiveProfile)
                return null;

            // A stored id whose profile was deleted yields null, not the raw id.
            if (!string.IsNullOrEmpty(state.ActiveProfileId))
                return ResolveActiveProfile(state, profileManager, settingCollection)?.Name;

            return GetDefaultProfileTypeName(state.ActiveProfileDefaultType);
        }

        /// <summary>   Maps a stored default profile type onto its well-known profile id. </summary>
        private static string? GetDefaultProfileIdForType(int defaultProfileType) => defaultProfileType switch
        {
            ActiveProfileState.DefaultTypeRecommendedOnly => "default-recommended",
            3 => "default-all-settings",
            _ => null,
        };

        /// <summary>     Display name of a stored default profile type. </summary>
        public static string? GetDefaultProfileTypeName(int defaultProfileType) => defaultProfileType switch
        {
            ActiveProfileState.DefaultTypeRecommendedOnly => Resources.DefaultProfile_Recommended_Name,
            2 => Resources.DefaultProfile_RecommendedAndLimited_Name,
            3 => Resources.DefaultProfile_AllSettings_Name,
            _ => null,
        };

        /// <summary>     Counts how many of <paramref name="profile"/>'s setting values are currently in effect on the system. </summary>
        /// <returns>     (applied, total) - settings whose value cannot be read, or that are enforced/non-configurable
        ///             (empty value -> the profile has no opinion), are excluded from both values. </returns>
        public static (int applied, int total) CountAppliedSettings(CustomProfile? profile, SettingCollection? settingCollection)
        {
            // Null input gives (0, 0); callers formatting "N of M" then show 0 of 0.
            if (profile is null || settingCollection is null)
                return (0, 0);

            int applied = 0;
            int total = 0;

            foreach (Engine.Config.Settings.Setting profileSetting in profile.Settings)
            {
                // Settings unknown to the current collection are skipped and count toward neither
                // number.
                SettingSet? current = settingCollection.ResolveById(profileSetting.Name);
                if (current is null)
                    continue;

                // Inactive settings are skipped unless enforced; enforced ones stay in the total,
                // so they can lower the applied count.
                if (!current.IsSettingActive && current.EnforceSetting is null)
                    continue;

                total++;

                // Compares nullable booleans: a profile value of null never equals a known system
                // value.
                if (current.Enabled == profileSetting.Value)
                    applied++;
            }

            return (applied, total);
        }

        /// <summary>     Coverage hint for the status header. </summary>
        public static string? DescribeCoverage(int applied, int total)
        {
            // No zero guard: a total of 0 is still formatted.
            return string.Format(Resources.ActiveProfile_Coverage, applied, total);
        }

        /// <summary>
        ///     Coverage hint that acknowledges snapshot profiles: their values match 1:1 at apply time,
        ///     so the applied/total count would always read N/N - even though Windows or other software
        ///     may have flipped some settings back to a different value since. Switching to per-bucket
        ///     enabled/disabled phrasing at that point keeps the wording honest about what is and isn't
        ///     still matching right now. For every other situation the normal "X of Y settings applied"
        ///     text stays the single source of truth.
        /// </summary>
        public static string? DescribeCoverage(CustomProfile? profile, SettingCollection? settingCollection,
                                               int applied, int total)
        {
            // Only the N/N case switches wording; a temporary profile that drifted falls through
            // to the plain count.
            if (profile?.IsTemporary == true && applied == total)
            {
                var (enabledCount, disabledCount) = CountEnabledDisabled(profile, settingCollection);
                return string.Format(Resources.ActiveProfile_SnapshotCoverage, enabledCount, disabledCount);
            }

            return DescribeCoverage(applied, total);
        }


        /// <summary>
        ///     Counts how many of <paramref name="profile"/>'s setting values are enabled vs disabled.
        ///     Settings whose value cannot be read or that are enforced/non-configurable (empty value) are excluded.
        /// </summary>
        public static (int enabled, int disabled) CountEnabledDisabled(CustomProfile? profile, SettingCollection? settingCollection)
        {
            if (profile is null || settingCollection is null)
                return (0, 0);

            int enabled = 0;
            int disabled = 0;

            foreach (Engine.Config.Settings.Setting profileSetting in profile.Settings)
            {
                SettingSet? current = settingCollection.ResolveById(profileSetting.Name);
                if (current is null)
                    continue;

                if (!current.IsSettingActive && current.EnforceSetting is null)
                    continue;

                // A profile value of null is skipped here, so enabled plus disabled can be lower
                // than the total from CountAppliedSettings.
                if (profileSetting.Value == true)
                    enabled++;
                else if (profileSetting.Value == false)
                    disabled++;
            }

            return (enabled, disabled);
        }


        /// <summary>
        ///     Counts profile settings whose value currently differs from the system state
        ///     and that are recorded as blocked by Windows for the given OS build - shown
        ///     as a "Windows blocked" hint so the user knows the profile's value could not
        ///     be applied there.
        /// </summary>
        public static int CountBlockedByWindows(CustomProfile? profile, SettingCollection? settingCollection,
                                                IReadOnlyList<Engine.Config.Settings.BlockedSettingEntry>? blockedSettings,
                                                string? osBuild)
        {
            // An empty block list short-circuits to 0 without walking the profile.
            if (profile is null || settingCollection is null || blockedSettings is null || blockedSettings.Count == 0)
                return 0;

            int blocked = 0;

            foreach (Engine.Config.Settings.Setting profileSetting in profile.Settings)
            {
                SettingSet? current = settingCollection.ResolveById(profileSetting.Name);
                // Settings without an ID cannot be looked up in the block list and are skipped.
                if (current is null || current.ID is null)
                    continue;

                // Only deviating settings are counted, so a blocked setting that happens to match
                // is not reported.
                if (current.Enabled == profileSetting.Value)
                    continue;

                if (BlockedSettingsTracker.FindEntry(blockedSettings, current.ID, osBuild) is not null)
                    blocked++;
            }

            return blocked;
        }


        /// <summary>     Hint line for the status header. </summary>
        public static string? DescribeBlockedByWindows(int blocked)
        {
            // Exactly one gets the singular text; zero and negative values use the plural format.
            return blocked == 1 ? Resources.ActiveProfile_WindowsBlocked_1
                                : string.Format(Resources.ActiveProfile_WindowsBlocked_N, blocked);
        }


        /// <summary>     Summary line for the status header. </summary>
        /// <param name="profileName">             Null when no profile can serve as reference. </param>
        /// <param name="deviatingSettingsCount">  Number of profile settings that currently deviate from the system state. </param>
        public static string DescribeStatus(string? profileName, int deviatingSettingsCount)
        {
            if (string.IsNullOrEmpty(profileName))
                return Resources.ActiveProfile_None_Hint;

            // Negative counts are treated like zero and reported as fully applied.
            if (deviatingSettingsCount <= 0)
                return string.Format(Resources.ActiveProfile_Status_FullyApplied, profileName);

            return deviatingSettingsCount == 1
                ? string.Format(Resources.ActiveProfile_Status_Deviating_1, profileName)
                : string.Format(Resources.ActiveProfile_Status_Deviating_N, profileName, deviatingSettingsCount);
        }

        /// <summary>     Compact timestamp line for the status header; null when nothing was ever applied. </summary>
        public static string? DescribeAppliedAt(DateTime? appliedAtUtc)
        {
            if (appliedAtUtc is null)
                return null;

            // "g" gives the short date and time in the current culture, after conversion from UTC
            // to local time.
            return string.Format(Resources.ActiveProfile_AppliedOn, appliedAtUtc.Value.ToLocalTime().ToString("g"));
        }

        /// <summary>     True when the given stored (user) profile id is the one that is currently applied. </summary>
        public static bool IsActiveProfile(ActiveProfileState state, string? profileId)
        {
            // Only stored profiles can match; a default-type record has no id and always yields
            // false.
            if (state is null || string.IsNullOrEmpty(profileId) || string.IsNullOrEmpty(state.ActiveProfileId))
                return false;

            return string.Equals(state.ActiveProfileId, profileId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>     Counts the profile's enforced settings whose value differs from its own value. </summary>
        /// <remarks>     System enforcement applies the regular value and shows
        ///             "Setting can't be changed" for such rows - pure hint source. </remarks>
        public static int CountEnforcedMismatches(CustomProfile? profile, SettingCollection? settingCollection)
        {
            if (profile is null || settingCollection is null)
                return 0;

            int blocked = 0;

            foreach (Engine.Config.Settings.Setting profileSetting in profile.Settings)
            {
                SettingSet? current = settingCollection.ResolveById(profileSetting.Name);

                // Enforced settings count here even when inactive, unlike the inactive filter in
                // CountAppliedSettings.
                if (current?.EnforceSetting is { } enforcedValue && current.Enabled != profileSetting.Value)
                    blocked++;
            }

            return blocked;
        }

        /// <summary>     Hint line for the status header. </summary>
        public static string? DescribeEnforcedMismatches(int blocked)
        {
            // No singular or zero handling: the count is formatted as given.
            return string.Format(Resources.ActiveProfile_EnforcedBlocked, blocked);
        }
    }
}
