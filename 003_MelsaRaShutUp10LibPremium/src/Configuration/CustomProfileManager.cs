using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Logic.AutoReapply;
using MelsaRa.ShutUp10.Lib.Premium.Properties;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Lib.Premium.Configuration
{
    /// <summary>
    /// Manages custom profile creation, modification, and storage.
    /// </summary>
    public class CustomProfileManager
    {
        private readonly UserSettingsManager _userSettingsManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomProfileManager"/> class.
        /// </summary>
        /// <param name="userSettingsManager">The user settings manager.</param>
        public CustomProfileManager(UserSettingsManager userSettingsManager)
        {
            _userSettingsManager = userSettingsManager ?? throw new ArgumentNullException(nameof(userSettingsManager));
        }

        /// <summary>
        /// Gets the custom profiles collection.
        /// </summary>
        public CustomProfiles Profiles => _userSettingsManager.UserSettings.CustomProfiles;

        /// <summary>
        /// Creates a new custom profile with the specified settings.
        /// </summary>
        /// <param name="name">The name of the profile.</param>
        /// <param name="note">The note/description of the profile.</param>
        /// <param name="settings">The list of settings to include.</param>
        /// <param name="applicationMode">The application mode of the profile.</param>
        /// <returns>The created custom profile, or null if creation fails.</returns>
        public CustomProfile CreateProfile(string name, string note, System.Collections.Generic.List<SettingCollection.SettingFileEntry> settings, ProfileApplicationMode applicationMode = ProfileApplicationMode.AddOnly)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    Logging.Internals.Log?.Warning("Cannot create profile with empty name");
                    return null;
                }

                // Truncation happens before the duplicate check, so two long names that share a
                // prefix collide once they are cut.
                name = CustomProfile.TruncateName(name);
                note = CustomProfile.TruncateNote(note);

                if (Profiles.NameExists(name))
                {
                    Logging.Internals.Log?.Warning($"Profile with name '{name}' already exists");
                    return null;
                }

                var profile = new CustomProfile
                {
                    Name = name,
                    Note = note ?? string.Empty,
                    CreatedDate = DateTime.UtcNow,
                    ModifiedDate = DateTime.UtcNow,
                    ApplicationMode = applicationMode
                };

                // Add settings to profile
                foreach (var setting in settings)
                {
                    if (setting?.ID != null)
                    {
                        profile.Settings.Add(new Setting
                        {
                            Name = setting.ID,
                            Value = setting.Enabled
                        });
                    }
                }

                // The profile is added to the collection before Save runs. If Save throws, the
                // profile stays in memory even though the method returns null.
                Profiles.Add(profile);
                _userSettingsManager.Save();

                Logging.Internals.Log?.Debug($"Created custom profile '{name}' with {profile.SettingsCount} settings");
                return profile;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to create profile '{name}'", ex);
                return null;
            }
        }        /// <summary>
        /// Creates a new custom profile from the current system settings.
        /// </summary>
        /// <param name="name">The name of the profile.</param>
        /// <param name="note">The note/description of the profile.</param>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <param name="applicationMode">The application mode of the profile.</param>
        /// <returns>The created custom profile, or null if creation fails.</returns>
        public CustomProfile CreateProfileFromCurrentSettings(string name, string note, SettingCollection settingCollection, ProfileApplicationMode applicationMode = ProfileApplicationMode.AddOnly)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    Logging.Internals.Log?.Warning("Cannot create profile with empty name");
                    return null;
                }

                name = CustomProfile.TruncateName(name);
                note = CustomProfile.TruncateNote(note);

                if (Profiles.NameExists(name))
                {
                    Logging.Internals.Log?.Warning($"Profile with name '{name}' already exists");
                    return null;
                }

                // This null check comes after the name checks, so a bad name is reported before a
                // missing collection. The exception is caught below and turned into a null return.
                if (settingCollection == null)
                {
                    throw new ArgumentNullException(nameof(settingCollection));
                }

                var profile = new CustomProfile
                {
                    Name = name,
                    Note = note ?? string.Empty,
                    CreatedDate = DateTime.UtcNow,
                    ModifiedDate = DateTime.UtcNow,
                    ApplicationMode = applicationMode
                };

                // Capture current setting states
                foreach (var settingSet in settingCollection)
                {
                    if (settingSet?.ID != null)
                    {
                        var enabled = settingSet.Enabled;
                        // Settings whose current value is unknown (null) are left out, so applying
                        // this profile in Add-Only mode leaves them untouched.
                        if (enabled.HasValue)
                        {
                            profile.Settings.Add(new Setting
                            {
                                Name = settingSet.ID,
                                Value = enabled.Value
                            });
                        }
                    }
                }

                Profiles.Add(profile);
                _userSettingsManager.Save();

                Logging.Internals.Log?.Debug($"Created custom profile '{name}' from current settings with {profile.SettingsCount} settings");
                return profile;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to create profile from current settings '{name}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Duplicates an existing profile with a new name.
        /// </summary>
        /// <param name="sourceProfileId">The ID of the source profile.</param>
        /// <param name="newName">The name of the new profile.</param>
        /// <param name="newNote">The note of the new profile.</param>
        /// <param name="applicationMode">The application mode of the new profile.</param>
        /// <returns>The duplicated profile, or null if duplication fails.</returns>
        public CustomProfile DuplicateProfile(string sourceProfileId, string newName, string newNote = null, ProfileApplicationMode? applicationMode = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(newName))
                {
                    Logging.Internals.Log?.Warning("Cannot create profile with empty name");
                    return null;
                }

                newName = CustomProfile.TruncateName(newName);
                // A null note falls back to the source profile's note, so only a non-null note is
                // truncated.
                newNote = newNote != null ? CustomProfile.TruncateNote(newNote) : null;

                if (Profiles.NameExists(newName))
                {
                    Logging.Internals.Log?.Warning($"Profile with name '{newName}' already exists");
                    return null;
                }

                // The name is checked before the source is looked up, so a name collision is
                // reported even when the source does not exist.
                var sourceProfile = Profiles.FindById(sourceProfileId);
                if (sourceProfile == null)
                {
                    Logging.Internals.Log?.Warning($"Source profile with ID '{sourceProfileId}' not found");
                    return null;
                }

                var duplicatedProfile = new CustomProfile
                {
                    Name = newName,
                    Note = newNote ?? sourceProfile.Note,
                    CreatedDate = DateTime.UtcNow,
                    ModifiedDate = DateTime.UtcNow,
                    ApplicationMode = applicationMode ?? sourceProfile.ApplicationMode
                };

                // Copy all settings
                foreach (var setting in sourceProfile.Settings)
                {
                    duplicatedProfile.Settings.Add(new Setting
                    {
                        Name = setting.Name,
                        Value = setting.Value
                    });
                }

                Profiles.Add(duplicatedProfile);
                _userSettingsManager.Save();

                Logging.Internals.Log?.Debug($"Duplicated profile '{sourceProfile.Name}' to '{newName}' with {duplicatedProfile.SettingsCount} settings");
                return duplicatedProfile;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to duplicate profile '{sourceProfileId}' to '{newName}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Updates an existing profile's properties.
        /// </summary>
        /// <param name="profileId">The ID of the profile to update.</param>
        /// <param name="newName">The new name (optional).</param>
        /// <param name="newNote">The new note (optional).</param>
        /// <param name="newSettings">The new settings list (optional).</param>
        /// <param name="newApplicationMode">The new application mode (optional).</param>
        /// <returns>True if update succeeds, false otherwise.</returns>
        public bool UpdateProfile(string profileId, string newName = null, string newNote = null, System.Collections.Generic.List<SettingCollection.SettingFileEntry> newSettings = null, ProfileApplicationMode? newApplicationMode = null)
        {
            try
            {
                // Don't allow updating default profiles
                if (DefaultProfileProvider.IsDefaultProfileId(profileId))
                {
                    Logging.Internals.Log?.Warning($"Cannot update default profile '{profileId}'");
                    return false;
                }

                var profile = Profiles.FindById(profileId);
                if (profile == null)
                {
                    Logging.Internals.Log?.Warning($"Profile with ID '{profileId}' not found");
                    return false;
                }

                // Update properties
                if (newName != null)
                {
                    if (string.IsNullOrWhiteSpace(newName))
                    {
                        Logging.Internals.Log?.Warning("Cannot update profile with empty name");
                        return false;
                    }

                    newName = CustomProfile.TruncateName(newName);

                    // Check for name collision with other profiles
                    if (Profiles.NameExists(newName, profileId))
                    {
                        Logging.Internals.Log?.Warning($"Profile with name '{newName}' already exists");
                        return false;
                    }

                    profile.Name = newName;
                }

                if (newNote != null)
                {
                    profile.Note = CustomProfile.TruncateNote(newNote);
                }

                if (newSettings != null)
                {
                    // Passing an empty list clears all settings, while null leaves them unchanged.
                    profile.Settings.Clear();
                    foreach (var setting in newSettings)
                    {
                        if (setting?.ID != null)
                        {
                            profile.Settings.Add(new Setting
                            {
                                Name = setting.ID,
                                Value = setting.Enabled
                            });
                        }
                    }
                }

                if (newApplicationMode.HasValue)
                {
                    profile.ApplicationMode = newApplicationMode.Value;
                }

                // ModifiedDate is refreshed and the profile is saved even when every optional
                // argument is null.
                profile.ModifiedDate = DateTime.UtcNow;
                _userSettingsManager.Save();

                Logging.Internals.Log?.Debug($"Updated custom profile '{profile.Name}'");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to update profile '{profileId}'", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the existing profile identified by a name, provided it is a user-stored, replaceable
        /// profile (not temporary, not a default/built-in profile). Returns <c>null</c> if no profile
        /// uses the name or if the matching profile is not replaceable.
        /// </summary>
        /// <param name="name">The profile name to look up.</param>
        /// <returns>The replaceable existing profile, or <c>null</c> if there is none under that name.</returns>
        public CustomProfile FindReplaceableProfileByName(string name)
        {
            var existing = Profiles.FindByName(CustomProfile.TruncateName(name));

            // A profile counts as default if it carries either the flag or a reserved ID. Both are
            // checked so that neither path lets a built-in profile be overwritten.
            if (existing == null || existing.IsTemporary || existing.IsDefault ||
                DefaultProfileProvider.IsDefaultProfileId(existing.Id))
            {
                return null;
            }

            return existing;
        }

        /// <summary>
        /// Builds the setting entries of the active/current profile: exactly the settings that
        /// currently carry an explicit value.
        /// </summary>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <returns>The setting entries of the current state.</returns>
        public static System.Collections.Generic.List<SettingCollection.SettingFileEntry> GetCurrentSettingEntries(SettingCollection settingCollection)
        {
            if (settingCollection == null)
            {
                throw new ArgumentNullException(nameof(settingCollection));
            }

            var entries = new System.Collections.Generic.List<SettingCollection.SettingFileEntry>();

            foreach (var settingSet in settingCollection)
            {
                // Settings without an explicit value are skipped, so the list describes only
                // settings that are set.
                if (settingSet != null && settingSet.ID != null && settingSet.Enabled.HasValue)
                {
                    entries.Add(new SettingCollection.SettingFileEntry
                    {
                        ID = settingSet.ID,
                        Enabled = settingSet.Enabled.Value
                    });
                }
            }

            return entries;
        }

        /// <summary>
        /// Gets the profile settings as a setting-entry list.
        /// </summary>
        /// <param name="profile">The profile.</param>
        /// <returns>The setting entries of the profile.</returns>
        public static System.Collections.Generic.List<SettingCollection.SettingFileEntry> GetProfileEntries(CustomProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }

            return profile.Settings.Select(s => new SettingCollection.SettingFileEntry
            {
                ID = s.Name,
                Enabled = s.Value
            }).ToList();
        }

        /// <summary>
        /// Changes the application mode of an existing profile without touching its settings.
        /// </summary>
        /// <param name="profileId">The ID of the profile.</param>
        /// <param name="applicationMode">The new application mode.</param>
        /// <returns>True if the mode was changed, false otherwise.</returns>
        public bool SetApplicationMode(string profileId, ProfileApplicationMode applicationMode)
        {
            try
            {
                if (DefaultProfileProvider.IsDefaultProfileId(profileId))
                {
                    Logging.Internals.Log?.Warning($"Cannot change the application mode of default profile '{profileId}'");
                    return false;
                }

                var profile = Profiles.FindById(profileId);
                if (profile == null)
                {
                    Logging.Internals.Log?.Warning($"Profile with ID '{profileId}' not found");
                    return false;
                }

                profile.ApplicationMode = applicationMode;
                profile.ModifiedDate = DateTime.UtcNow;
                _userSettingsManager.Save();

                Logging.Internals.Log?.Debug($"Changed application mode of profile '{profile.Name}' to {applicationMode}");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to change application mode of profile '{profileId}'", ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes a custom profile.
        /// </summary>
        /// <param name="profileId">The ID of the profile to delete.</param>
        /// <returns>True if deletion succeeds, false otherwise.</returns>
        public bool DeleteProfile(string profileId)
        {
            try
            {
                // Don't allow deleting default profiles
                if (DefaultProfileProvider.IsDefaultProfileId(profileId))
                {
                    Logging.Internals.Log?.Warning($"Cannot delete default profile '{profileId}'");
                    return false;
                }

                var profile = Profiles.FindById(profileId);
                if (profile == null)
                {
                    Logging.Internals.Log?.Warning($"Profile with ID '{profileId}' not found");
                    return false;
                }

                var profileName = profile.Name;
                // The name is read before removal so the log line can still show it afterwards.
                // Save only runs when the removal succeeded.
                if (Profiles.RemoveById(profileId))
                {
                    _userSettingsManager.Save();
                    Logging.Internals.Log?.Debug($"Deleted custom profile '{profileName}'");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to delete profile '{profileId}'", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets a profile by ID.
        /// </summary>
        /// <param name="profileId">The ID of the profile.</param>
        /// <returns>The profile or null if not found.</returns>
        public CustomProfile GetProfile(string profileId)
        {
            return Profiles.FindById(profileId);
        }

        /// <summary>
        /// Gets a profile by ID, including default profiles.
        /// Default profiles are generated on-demand if not found in custom profiles.
        /// </summary>
        /// <param name="profileId">The ID of the profile.</param>
        /// <param name="settingCollection">The setting collection (needed for default profiles).</param>
        /// <returns>The profile or null if not found.</returns>
        public CustomProfile GetProfileIncludingDefaults(string profileId, SettingCollection settingCollection)
        {
            // First check custom profiles
            var profile = Profiles.FindById(profileId);
            // The stored collection is searched first, so a stored profile wins over a generated
            // default with the same ID.
            if (profile != null)
                return profile;

            // If it's a default profile ID, generate it on-demand
            if (DefaultProfileProvider.IsDefaultProfileId(profileId) && settingCollection != null)
            {
                // The whole default set is rebuilt from the current collection on every call, and
                // the result is not cached. Because of this, each call returns new instances.
                return DefaultProfileProvider.CreateDefaultProfiles(settingCollection).Find(p => string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }

        /// <summary>
        /// Gets all profiles.
        /// </summary>
        /// <returns>List of all profiles as a new list to prevent external modification.</returns>
        public System.Collections.Generic.List<CustomProfile> GetAllProfiles()
        {
            // The list is a shallow copy: adding to it does not change the collection, but the
            // profile objects themselves are shared.
            return new System.Collections.Generic.List<CustomProfile>(Profiles);
        }

        /// <summary>
        /// Gets all profiles including default profiles (generated on-demand).
        /// </summary>
        /// <param name="settingCollection">The setting collection (needed for default profiles).</param>
        /// <returns>List of all profiles (default + custom).</returns>
        public System.Collections.Generic.List<CustomProfile> GetAllProfilesIncludingDefaults(SettingCollection settingCollection)
        {
            var allProfiles = new System.Collections.Generic.List<CustomProfile>();

            // Add default profiles first
            if (settingCollection != null)
            {
                // Defaults come first in the list, followed by stored profiles. Without a
                // collection, only the stored profiles are returned.
                allProfiles.AddRange(DefaultProfileProvider.CreateDefaultProfiles(settingCollection));
            }

            // Add user-created profiles
            allProfiles.AddRange(Profiles);

            return allProfiles;
        }

        /// <summary>
        /// Captures a snapshot of the current system state for revert functionality.
        /// </summary>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <returns>Dictionary containing the current setting states, or null if snapshot fails.</returns>
        public System.Collections.Generic.Dictionary<string, bool?> CaptureSettingsSnapshot(SettingCollection settingCollection)
        {
            try
            {
                if (settingCollection == null)
                {
                    throw new ArgumentNullException(nameof(settingCollection));
                }

                var snapshot = new System.Collections.Generic.Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);

                foreach (var settingSet in settingCollection)
                {
                    // Only active settings go into the snapshot, and a null Enabled is kept as
                    // null. Restoring the snapshot can therefore unset values again. IDs are keyed
                    // case-insensitively, so a later duplicate ID overwrites an earlier one.
                    if (settingSet != null && settingSet.ID != null && settingSet.IsSettingActive)
                    {
                        snapshot[settingSet.ID] = settingSet.Enabled;
                    }
                }

                Logging.Internals.Log?.Debug($"Captured settings snapshot with {snapshot.Count} settings");
                return snapshot;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Failed to capture settings snapshot", ex);
                return null;
            }
        }

        /// <summary>
        /// Reverts settings to a previously captured snapshot.
        /// </summary>
        /// <param name="snapshot">The settings snapshot to restore.</param>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <returns>Number of settings that were changed during revert, or -1 on error.</returns>
        public int RevertToSnapshot(System.Collections.Generic.Dictionary<string, bool?> snapshot, SettingCollection settingCollection)
        {
            try
            {
                if (snapshot == null)
                {
                    throw new ArgumentNullException(nameof(snapshot));
                }

                if (settingCollection == null)
                {
                    throw new ArgumentNullException(nameof(settingCollection));
                }

                // Only IDs present in the snapshot are written. Settings that were inactive when
                // the snapshot was taken keep whatever value they have now.
                var changedCount = settingCollection.SetRegSettings(snapshot);
                Logging.Internals.Log?.Debug($"Reverted settings from snapshot - {changedCount} settings changed");
                return changedCount;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Failed to revert settings from snapshot", ex);
                return -1;
            }
        }

        /// <summary>
        /// Applies a profile to the current system settings.
        /// </summary>
        /// <param name="profileId">The ID of the profile to apply.</param>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <returns>Number of settings changed, or -1 on error.</returns>
        public int ApplyProfile(string profileId, SettingCollection settingCollection)
        {
            try
            {
                if (settingCollection == null)
                {
                    throw new ArgumentNullException(nameof(settingCollection));
                }

                // Try to find custom profile first
                var profile = GetProfileIncludingDefaults(profileId, settingCollection);

                if (profile == null)
                {
                    Logging.Internals.Log?.Warning($"Profile with ID '{profileId}' not found");
                    return -1;
                }

                int totalChanged = 0;

                // If Replace All mode, first clear settings that aren't in the profile
                if (profile.ApplicationMode == ProfileApplicationMode.ReplaceAll)
                {
                    // IDs are compared case-insensitively here, while settingsToApply below uses
                    // the default comparer. Entries that differ only in case therefore count as
                    // present for clearing, but both are passed on to SetRegSettings.
                    var profileSettingIds = new System.Collections.Generic.HashSet<string>(
                        profile.Settings.Select(s => s.Name),
                        StringComparer.OrdinalIgnoreCase);

                    // Reset settings not in profile to unset (null)
                    foreach (var settingSet in settingCollection)
                    {
                        if (settingSet != null && settingSet.ID != null && !profileSettingIds.Contains(settingSet.ID))
                        {
                            // Only reset if currently enabled and setting is applicable
                            if (settingSet.Enabled == true && settingSet.IsSettingActive)
                            {
                                // The counter only rises when SetEnabled reports a change, so the
                                // total reflects real changes rather than attempts.
                                if (settingSet.SetEnabled(null))
                                {
                                    totalChanged++;
                                }
                            }
                        }
                    }
                    Logging.Internals.Log?.Debug($"Replace-All mode: Cleared {totalChanged} settings not in profile '{profile.Name}'");
                }

                // Apply profile settings
                var settingsToApply = new System.Collections.Generic.Dictionary<string, bool?>();
                foreach (var setting in profile.Settings)
                {
                    // The first occurrence of a duplicate setting name wins, and later duplicates
                    // in the profile are ignored.
                    if (!settingsToApply.ContainsKey(setting.Name))
                    {
                        settingsToApply.Add(setting.Name, setting.Value);
                    }
                }

                // The clearing pass runs before the profile values are written. This ordering
                // means a profile value always ends up as the final state for its own ID.
                totalChanged += settingCollection.SetRegSettings(settingsToApply);

                string modeDescription = profile.ApplicationMode == ProfileApplicationMode.ReplaceAll ? "Replace-All" : "Add-Only";
                Logging.Internals.Log?.Debug($"Applied custom profile '{profile.Name}' ({modeDescription}) - {totalChanged} settings changed");
                return totalChanged;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to apply profile '{profileId}'", ex);
                return -1;
            }
        }

        /// <summary>
        /// Determines whether the specified profile can be applied to the current setting collection.
        /// </summary>
        /// <param name="profileId">The ID of the profile.</param>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <param name="isActiveProfile">Whether the profile is the currently active one (the active profile is only applicable if applying it would change anything).</param>
        /// <returns><c>true</c> if the profile can be applied; otherwise <c>false</c>.</returns>
        public bool CanApplyProfile(string profileId, SettingCollection settingCollection, bool isActiveProfile)
        {
            // Null or empty IDs are rejected here, before any lookup.
            if (string.IsNullOrEmpty(profileId) || settingCollection == null)
            {
                return false;
            }

            var profile = GetProfileIncludingDefaults(profileId, settingCollection);
            if (profile == null)
            {
                return false;
            }

            // Profiles other than the active one are always applicable.
            // The active profile is only applicable if applying it would change anything.
            return !isActiveProfile || WouldApplyChangeAnything(profileId, settingCollection);
        }

        /// <summary>
        /// Determines whether applying the specified profile would change anything in the current setting collection.
        /// Side-effect mutations of <see cref="SettingSet"/> instances are unwanted during this check,
        /// so we read values directly without writing them.
        /// </summary>
        /// <param name="profileId">The ID of the profile.</param>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <returns><c>true</c> if applying the profile would change at least one setting; otherwise <c>false</c>.</returns>
        public bool WouldApplyChangeAnything(string profileId, SettingCollection settingCollection)
        {
            try
            {
                if (settingCollection == null)
                {
                    return false;
                }

                var profile = GetProfileIncludingDefaults(profileId, settingCollection);
                if (profile == null)
                {
                    return false;
                }

                // Replace All also has the effect of clearing settings not contained in the profile.
                if (profile.ApplicationMode == ProfileApplicationMode.ReplaceAll)
                {
                    // This mirrors the clearing step in ApplyProfile. Both must use the same
                    // case-insensitive ID match and the same "Enabled == true && IsSettingActive"
                    // filter, or the prediction and the real apply will disagree.
                    var profileSettingIds = new System.Collections.Generic.HashSet<string>(
                        profile.Settings.Select(s => s.Name),
                        StringComparer.OrdinalIgnoreCase);

                    foreach (var settingSet in settingCollection)
                    {
                        if (settingSet != null && settingSet.ID != null
                            && !profileSettingIds.Contains(settingSet.ID)
                            && settingSet.Enabled == true
                            && settingSet.IsSettingActive)
                        {
                            return true;
                        }
                    }
                }

                // Compare profile expectations against the current state.
                foreach (var setting in profile.Settings)
                {
                    var currentSetting = settingCollection.ResolveById(setting.Name);

                    // The check only reads state and never calls SetEnabled, which keeps the
                    // comparison free of side effects on SettingSet.
                    if (WouldSettingChange(currentSetting, setting.Value))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any failure returns true, so CanApplyProfile leaves the apply option available
                // rather than hiding it.
                Logging.Internals.Log?.Debug(ex, $"Failed to evaluate whether profile '{profileId}' would change anything");

                // Fail open: when in doubt, allow the user to apply rather than locking them out.
                return true;
            }
        }

        /// <summary>
        /// Determines whether applying <paramref name="targetValue"/> to the given setting would result in a change.
        /// </summary>
        /// <param name="setting">The current setting instance.</param>
        /// <param name="targetValue">The value the profile would set.</param>
        /// <returns><c>true</c> if the setting would change; otherwise <c>false</c>.</returns>
        private static bool WouldSettingChange(SettingSet setting, bool? targetValue)
        {
            // A setting that is missing, inactive or unset never counts as a change. A null target
            // is compared as false, so a profile entry of null against a current false counts as
            // no change.
            return setting != null
                && setting.IsSettingActive
                && setting.Enabled.HasValue
                && setting.Enabled.Value != targetValue.GetValueOrDefault();
        }

        /// <summary>
        /// Creates or updates a temporary profile representing the current system state.
        /// Temporary profiles are used for deviation indication.
        /// </summary>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <param name="profileName">The name for temporary profiles (typically "[Unsaved]").</param>
        /// <returns>The created/updated temporary profile, or null if creation fails.</returns>
        public CustomProfile CreateOrUpdateTemporaryProfile(SettingCollection settingCollection, string profileName = null)
        {
            try
            {
                if (settingCollection == null)
                {
                    throw new ArgumentNullException(nameof(settingCollection));
                }

                // Check if temporary profile already exists
                var existingTempProfile = Profiles.FirstOrDefault(p => p.IsTemporary);

                if (existingTempProfile != null)
                {
                    // Update existing temporary profile
                    existingTempProfile.Settings.Clear();

                    foreach (var settingSet in settingCollection)
                    {
                        if (settingSet?.ID != null)
                        {
                            var enabled = settingSet.Enabled;
                            if (enabled.HasValue)
                            {
                                existingTempProfile.Settings.Add(new Setting
                                {
                                    Name = settingSet.ID,
                                    Value = enabled.Value
                                });
                            }
                        }
                    }

                    existingTempProfile.ModifiedDate = DateTime.UtcNow;
                    _userSettingsManager.Save();

                    Logging.Internals.Log?.Debug($"Updated temporary profile '{existingTempProfile.Name}' with {existingTempProfile.SettingsCount} settings");
                    return existingTempProfile;
                }

                // Create new temporary profile
                string uniqueName = profileName ?? Resources.TemporaryProfile_DefaultName;

                // Ensure unique name
                if (Profiles.NameExists(uniqueName))
                {
                    int counter = 1;
                    string baseName = uniqueName;
                    // The outer NameExists check is repeated by the loop condition, so the loop
                    // alone decides whether a suffix is added.
                    while (Profiles.NameExists(uniqueName))
                    {
                        uniqueName = $"{baseName} ({counter})";
                        counter++;
                    }
                }

                var tempProfile = new CustomProfile
                {
                    Name = uniqueName,
                    Note = Resources.TemporaryProfile_DefaultNote,
                    CreatedDate = DateTime.UtcNow,
                    ModifiedDate = DateTime.UtcNow,
                    IsTemporary = true,
                    IsDefault = false
                };

                foreach (var settingSet in settingCollection)
                {
                    if (settingSet?.ID != null)
                    {
                        var enabled = settingSet.Enabled;
                        if (enabled.HasValue)
                        {
                            tempProfile.Settings.Add(new Setting
                            {
                                Name = settingSet.ID,
                                Value = enabled.Value
                            });
                        }
                    }
                }

                Profiles.Add(tempProfile);
                _userSettingsManager.Save();

                Logging.Internals.Log?.Debug($"Created temporary profile '{tempProfile.Name}' with {tempProfile.SettingsCount} settings");
                return tempProfile;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Failed to create or update temporary profile", ex);
                return null;
            }
        }

        /// <summary>
        /// Checks if the current settings state matches a specific profile.
        /// </summary>
        /// <param name="profileId">The ID of the profile to check against.</param>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <returns>True if current state matches profile, false otherwise.</returns>
        public bool DoesCurrentStateMatchProfile(string profileId, SettingCollection settingCollection)
        {
            try
            {
                if (settingCollection == null)
                {
                    throw new ArgumentNullException(nameof(settingCollection));
                }

                var profile = GetProfileIncludingDefaults(profileId, settingCollection);
                if (profile == null)
                {
                    return false;
                }

                // The match check delegates to ProfileExpectations, so its rules can differ from
                // those in WouldApplyChangeAnything.
                var expectations = ProfileExpectations.Build(profile, settingCollection);

                foreach (var expectation in expectations)
                {
                    if (ProfileExpectations.IsDeviation(settingCollection.ResolveById(expectation.Key), expectation.Value))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to compare current state to profile '{profileId}'", ex);
                return false;
            }
        }

        /// <summary>
        /// Puts monitored settings whose current state has left the expected state back to it, and
        /// hands the reverted IDs to the notification manager for the toast. Like the service, it
        /// keeps accepted outside changes, follows the enforcement mode and skips held-back settings.
        /// </summary>
        /// <param name="scope">The settings to check: the current user's only, or all.</param>
        /// <param name="notificationManager">Receives the reverted IDs; may be null.</param>
        /// <param name="expected">Expected state per setting ID; settings without a value are left alone.</param>
        /// <returns>The IDs of the settings that were put back.</returns>
        public System.Collections.Generic.List<string> AutoReapply(SettingsScope scope, AutoReapplyNotificationManager notificationManager, System.Collections.Generic.Dictionary<string, bool?> expected)
        {
            var reverted = new System.Collections.Generic.List<string>();
            var settingCollection = MelsaRa.ShutUp10.Lib.Engine.Config.Globals.SettingCollection;
            var globalSettings = MelsaRa.ShutUp10.Lib.Engine.Config.Globals.GlobalSettingsManager?.GlobalSettings;
            var mode = globalSettings?.ProfileEnforcementMode ?? EnforcementMode.OnlyEnabled;
            if (expected == null || settingCollection == null || globalSettings?.AcceptExternalChanges == true || mode == EnforcementMode.Off)
                return reverted;
            // Settings the service holds back because Windows keeps reverting them are left alone:
            // a write through the service would lift that hold.
            var heldBack = (globalSettings?.HybridModeSuppressedSettings ?? new List<string>()).Select(k => k.Split('|')[0])
                .Concat(globalSettings?.TamperProtectedSettings?.Select(e => e.ID) ?? Enumerable.Empty<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var settingSet in settingCollection)
            {
                if (settingSet?.ID == null || !settingSet.MonitorChanges.HasValue || !settingSet.IsSettingActive)
                    continue;
                if (scope == SettingsScope.CurrentUser && !settingSet.IsForCurrentUser)
                    continue;
                if (!expected.TryGetValue(settingSet.ID, out var expectedValue) || !expectedValue.HasValue || settingSet.MonitorChanges == expectedValue
                    || (mode != EnforcementMode.All && expectedValue != true) || heldBack.Contains(settingSet.ID))
                    continue;

                if (settingSet.SetEnabled(expectedValue))
                    reverted.Add(settingSet.ID);
                else
                    Logging.Internals.Log?.Warning($"Auto-reapply of setting '{settingSet.ID}' failed");
            }

            if (reverted.Count > 0)
            {
                Logging.Internals.Log?.Debug($"Auto-reapplied {reverted.Count} setting(s): {string.Join(", ", reverted)}");
                notificationManager?.NotifySettingsChanged(reverted);
            }

            return reverted;
        }

        /// <summary>
        /// Removes all temporary profiles from the collection.
        /// </summary>
        /// <returns>Number of profiles removed.</returns>
        public int RemoveTemporaryProfiles()
        {
            try
            {
                // Save only runs when something was actually removed, so a call with nothing to
                // remove never writes to disk.
                int removedCount = Profiles.RemoveAll(p => p.IsTemporary);

                if (removedCount > 0)
                {
                    _userSettingsManager.Save();
                    Logging.Internals.Log?.Debug($"Removed {removedCount} temporary profile(s)");
                }

                return removedCount;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error("Failed to remove temporary profiles", ex);
                return 0;
            }
        }

        /// <summary>
        /// Converts a temporary profile to a permanent profile by saving it with a new name.
        /// </summary>
        /// <param name="tempProfileId">The ID of the temporary profile.</param>
        /// <param name="newName">The new name for the permanent profile (optional, uses existing name if null).</param>
        /// <param name="newNote">The new note for the profile (optional).</param>
        /// <returns>True if conversion succeeds, false otherwise.</returns>
        public bool ConvertTemporaryProfileToPermanent(string tempProfileId, string newName = null, string newNote = null)
        {
            try
            {
                var profile = Profiles.FindById(tempProfileId);
                // Only temporary profiles can be converted. A permanent profile with this ID is
                // reported as not found.
                if (profile == null || !profile.IsTemporary)
                {
                    Logging.Internals.Log?.Warning($"Temporary profile with ID '{tempProfileId}' not found");
                    return false;
                }

                // A blank or whitespace name keeps the current name. Unlike the other paths, the
                // new name and note are not truncated here.
                if (!string.IsNullOrWhiteSpace(newName))
                {
                    // Check for name collision
                    if (Profiles.NameExists(newName, tempProfileId))
                    {
                        Logging.Internals.Log?.Warning($"Profile with name '{newName}' already exists");
                        return false;
                    }

                    profile.Name = newName;
                }

                if (newNote != null)
                {
                    profile.Note = newNote;
                }

                profile.IsTemporary = false;
                profile.ModifiedDate = DateTime.UtcNow;
                _userSettingsManager.Save();

                Logging.Internals.Log?.Debug($"Converted temporary profile to permanent: '{profile.Name}'");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to convert temporary profile '{tempProfileId}' to permanent", ex);
                return false;
            }
        }

        /// <summary>
        /// Updates an existing profile with the current system settings.
        /// </summary>
        /// <param name="profileId">The ID of the profile to update.</param>
        /// <param name="settingCollection">The current setting collection.</param>
        /// <returns>True if update succeeds, false otherwise.</returns>
        public bool UpdateProfileWithCurrentSettings(string profileId, SettingCollection settingCollection)
        {
            try
            {
                if (settingCollection == null)
                {
                    throw new ArgumentNullException(nameof(settingCollection));
                }

                var profile = Profiles.FindById(profileId);
                if (profile == null)
                {
                    Logging.Internals.Log?.Warning($"Profile with ID '{profileId}' not found");
                    return false;
                }

                // Capture current state for all settings
                profile.Settings.Clear();
                foreach (var settingSet in settingCollection)
                {
                    if (settingSet?.ID != null)
                    {
                        var enabled = settingSet.Enabled;
                        if (enabled.HasValue)
                        {
                            profile.Settings.Add(new Setting
                            {
                                Name = settingSet.ID,
                                Value = enabled.Value
                            });
                        }
                    }
                }

                profile.ModifiedDate = DateTime.UtcNow;
                _userSettingsManager.Save();

                Logging.Internals.Log?.Debug($"Updated profile '{profile.Name}' with current system settings ({profile.SettingsCount} settings)");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to update profile '{profileId}' with current settings", ex);
                return false;
            }
        }

        /// <summary>
        /// Exports a profile to a file.
        /// </summary>
        /// <param name="profileId">The ID of the profile to export.</param>
        /// <param name="filePath">The path to export the profile to.</param>
        /// <param name="settingCollection">The setting collection (needed for default profiles).</param>
        /// <returns>True if export succeeds, false otherwise.</returns>
        public bool ExportProfile(string profileId, string filePath, SettingCollection settingCollection)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    Logging.Internals.Log?.Warning("Cannot export profile: file path is empty");
                    return false;
                }

                if (settingCollection == null)
                {
                    Logging.Internals.Log?.Warning("Cannot export profile: setting collection is null");
                    return false;
                }

                // Built-in profiles are generated on demand, so export goes through the defaults
                // lookup rather than the stored collection.
                var profile = GetProfileIncludingDefaults(profileId, settingCollection);
                if (profile == null)
                {
                    Logging.Internals.Log?.Warning($"Cannot export profile: profile '{profileId}' not found");
                    return false;
                }

                // Create a copy of the profile for export
                var exportProfile = (CustomProfile)profile.Clone();
                exportProfile.IsTemporary = false; // Don't export as temporary

                // Serialize to XML
                var serializer = new XmlSerializer(typeof(CustomProfile));
                // FileMode.Create truncates an existing file, so exporting to the same path
                // overwrites it.
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    serializer.Serialize(fileStream, exportProfile);
                }

                Logging.Internals.Log?.Debug($"Exported profile '{profile.Name}' to '{filePath}'");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to export profile '{profileId}' to '{filePath}'", ex);
                return false;
            }
        }

        /// <summary>
        /// Imports a profile from a file.
        /// </summary>
        /// <param name="filePath">The path to import the profile from.</param>
        /// <returns>The imported profile, or null if import fails.</returns>
        public CustomProfile ImportProfile(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    Logging.Internals.Log?.Warning($"Cannot import profile: file '{filePath}' not found");
                    return null;
                }

                // Deserialize from XML
                var serializer = new XmlSerializer(typeof(CustomProfile));
                CustomProfile importedProfile;
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // "as" turns a root of another type into null, and the null check below
                    // rejects it. Malformed XML throws instead and is caught by the outer handler,
                    // which returns null.
                    importedProfile = serializer.Deserialize(fileStream) as CustomProfile;
                }

                // IsValid runs before any field is changed, so a rejected file leaves the
                // collection and the saved settings untouched.
                if (importedProfile == null || !importedProfile.IsValid())
                {
                    Logging.Internals.Log?.Warning($"Cannot import profile: file '{filePath}' contains invalid profile data");
                    return null;
                }

                // Assign a new ID to avoid conflicts
                importedProfile.Id = Guid.NewGuid().ToString();

                // Ensure it's not a built-in profile
                importedProfile.IsDefault = false;

                // Ensure it's not temporary
                importedProfile.IsTemporary = false;

                // Update modified date
                importedProfile.ModifiedDate = DateTime.UtcNow;

                // Truncate fields that could exceed maximum lengths
                importedProfile.Name = CustomProfile.TruncateName(importedProfile.Name);
                importedProfile.Note = CustomProfile.TruncateNote(importedProfile.Note);

                // Check for name conflicts and rename if necessary
                string originalName = importedProfile.Name;
                // Renaming runs after truncation, so the collision check sees the name that is
                // actually stored. Candidates are tried from "(1)" upward until one is free.
                if (Profiles.NameExists(originalName))
                {
                    int counter = 1;
                    string newName = BuildUniqueNameCandidate(originalName, counter);
                    while (Profiles.NameExists(newName))
                    {
                        counter++;
                        newName = BuildUniqueNameCandidate(originalName, counter);
                    }
                    importedProfile.Name = newName;
                }

                // Add to profiles collection
                Profiles.Add(importedProfile);
                _userSettingsManager.Save();

                Logging.Internals.Log?.Debug($"Imported profile '{importedProfile.Name}' from '{filePath}' with {importedProfile.SettingsCount} settings");
                return importedProfile;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to import profile from '{filePath}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds "&lt;base&gt; (&lt;n&gt;)" so the result stays within 64 characters: the base is
        /// cut first, then shortened further to make room for the suffix. Example: a 64-character
        /// base with counter 3 gives a 60-character base plus " (3)", 64 in total. Trailing spaces
        /// left by the cut are trimmed, so the result can be shorter than 64.
        /// </summary>
        private static string BuildUniqueNameCandidate(string baseName, int counter)
        {
            const int maxNameLength = 64;

            var suffix = $" ({counter})";
            var truncatedBaseName = CustomProfile.TruncateName(baseName);

            if (truncatedBaseName.Length + suffix.Length > maxNameLength)
            {
                // Math.Max keeps the substring length from going negative if the suffix alone were
                // ever longer than the limit.
                int maxBaseLength = Math.Max(0, maxNameLength - suffix.Length);
                truncatedBaseName = truncatedBaseName.Substring(0, maxBaseLength).TrimEnd();
            }

            return $"{truncatedBaseName}{suffix}";
        }
    }
}
