/*
 * Builds the built-in profiles from the setting catalog and recognizes their reserved IDs.
 * CreateDefaultProfiles passes each ID, localized name and note to a builder. The builder starts
 * from CreateBaseProfile and adds a Setting with Value true for each catalog entry it selects,
 * whether by recommendation flag, by a fixed ID set, or by both. Every profile is Hybrid, so
 * catalog settings left out of a profile carry no expectation rather than an expectation of false.
 * Nothing is cached: each call returns new objects built from the catalog passed in.
 */
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.ShutUp10.Lib.Premium.Configuration
{
    /// <summary>
    /// Built-in standard profiles (Recommended, Office, Gaming, Family and All Settings),
    /// identified by stable IDs and resolved against the current setting catalog.
    /// </summary>
    public static class DefaultProfileProvider
    {
        /// <summary>
        /// These are stored profile IDs; IsDefaultProfileId compares them case-insensitively, so
        /// "Default-Office" also counts as reserved.
        /// </summary>
        public const string RecommendedProfileId = "default-recommended";
        public const string LimitedProfileId = "default-limited";
        public const string CriticalProfileId = "default-critical";
        public const string RecommendedAndLimitedProfileId = "default-recommended-and-limited";
        public const string AllSettingsProfileId = "default-all-settings";
        public const string FactoryResetProfileId = "default-factory-reset";
        public const string CuratedProfile1Id = "default-bsi-funktechnologien";
        public const string CuratedProfile2Id = "default-dsk-labortest";
        public const string OfficeProfileId = "default-office";
        public const string GamingProfileId = "default-gaming";
        public const string FamilyProfileId = "default-family";

        /// <summary>
        /// This is the reserved set checked by IsDefaultProfileId. It holds all eleven ID
        /// constants, including ones that CreateDefaultProfiles does not build, so those IDs still
        /// count as default.
        /// </summary>
        private static readonly HashSet<string> s_defaultProfileIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            RecommendedProfileId,
            OfficeProfileId,
            GamingProfileId,
            FamilyProfileId,
            AllSettingsProfileId,
            LimitedProfileId,
            CriticalProfileId,
            RecommendedAndLimitedProfileId,
            FactoryResetProfileId,
            CuratedProfile1Id,
            CuratedProfile2Id
        };

        /// <summary>
        /// ID set in the shape BuildCuratedProfile takes; an ID here that is absent from the
        /// catalog is never added, because the builder walks the catalog and only tests membership
        /// against this set.
        /// </summary>
        private static readonly HashSet<string> s_curatedProfile1SettingIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "S015", "S006", "S007", "P026", "L001", "L003", "L004", "L005", "L007",
            "P056", "P057", "S009", "P052", "P053", "S010", "P054", "P055", "S003",
            "U001", "D001", "D002", "D003", "D104", "S116", "S117", "S118", "S119", "S120"
        };

        private static readonly HashSet<string> s_curatedProfile2SettingIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "S003", "U001", "U004", "U006", "U007", "C001", "C002", "C013", "C008",
            "C009", "P027", "M022", "P069", "P005", "P008", "P001", "P002", "O001"
        };

        /// <summary>
        /// These IDs are added to the Recommended settings in the Office profile. An ID here that
        /// is already Recommended still yields one entry, because each catalog setting is visited
        /// once.
        /// </summary>
        private static readonly HashSet<string> s_officeProfileExtraSettingIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "F006", "F010", "F011", "F012", "F013", "P009", "P010", "P015", "P068",
            "P056", "P057", "P019", "P047", "P029", "P043", "P032", "P046", "P062",
            "P063", "P081", "P071", "P072", "P073", "P074", "P075", "P076", "S012",
            "S013", "S014", "M011", "M010", "O003", "M012", "M013", "M014", "M023",
            "M015", "M017", "M018", "M020", "E009", "E013", "E014", "E119", "E219",
            "E120", "E220", "E122", "E222", "E129", "E229", "E131", "E153", "E253",
            "E154", "E254", "E155", "E255", "W004", "W005", "W009", "W010", "W012",
            "P017", "L004", "L005", "S008"
        };

        /// <summary>
        /// Extra IDs for the Gaming profile, combined with Recommended in the same way.
        /// </summary>
        private static readonly HashSet<string> s_gamingProfileExtraSettingIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "P024", "P048", "P049", "P019", "P047", "P056", "P057", "P062", "P063",
            "P081", "P071", "P072", "P073", "P074", "P075", "P076", "P058", "P059",
            "P060", "P061", "P009", "P010", "P015", "P068", "S012", "S013", "S014",
            "M011", "M010", "O003", "M012", "M013", "M014", "M023", "M015", "M017",
            "M018", "M020", "E009", "E013", "E014", "E119", "E219", "E122", "E222",
            "E131", "E153", "E253", "E154", "E254", "E155", "E255", "F006", "F010",
            "F011", "F012", "F013", "L004", "L005", "W004", "W005", "W009", "W010",
            "W012", "P017", "S008"
        };

        /// <summary>
        /// Extra IDs for the Family profile, combined with Recommended in the same way.
        /// </summary>
        private static readonly HashSet<string> s_familyProfileExtraSettingIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "P012", "P112", "P034", "P013", "P113", "P035", "P056", "P057", "P020",
            "P120", "P037", "P050", "P051", "P018", "P118", "P039", "P021", "P040",
            "P014", "P114", "P042", "P019", "P047", "P062", "P063", "P081", "P071",
            "P072", "P073", "P074", "P075", "P076", "P029", "P043", "P030", "P044",
            "P031", "P045", "P032", "P046", "P077", "P078", "P079", "P080", "P011",
            "P111", "P038", "P022", "P041", "P048", "P049", "P058", "P059", "P060",
            "P061", "L004", "L005", "P009", "P010", "P015", "P068", "S012", "S013",
            "S014", "M011", "M010", "O003", "M012", "M013", "M014", "M023", "M015",
            "M017", "M018", "M020", "E009", "E004", "E005", "E013", "E014", "E119",
            "E219", "E120", "E220", "E122", "E222", "E125", "E225", "E126", "E226",
            "E129", "E229", "E131", "E153", "E253", "E154", "E254", "E155", "E255",
            "W004", "W005", "W009", "W010", "W012", "P017", "S008", "S009", "S010"
        };

        /// <summary>
        /// A null ID returns false rather than throwing; any other string is looked up
        /// case-insensitively.
        /// </summary>
        public static bool IsDefaultProfileId(string profileId) =>
            profileId != null && s_defaultProfileIds.Contains(profileId);

        public static List<CustomProfile> CreateDefaultProfiles(SettingCollection settingCollection)
        {
            // Only this public entry point checks for null; the private builders assume a non-null
            // catalog.
            if (settingCollection == null) throw new ArgumentNullException(nameof(settingCollection));

            // The returned list is in this order: Recommended, Office, Gaming, Family, All
            // Settings.
            return new List<CustomProfile>
            {
                BuildCategoryProfile(
                    RecommendedProfileId,
                    Resources.DefaultProfile_Recommended_Name,
                    Resources.DefaultProfile_Recommended_Note,
                    settingCollection,
                    RecommendationType.Recommended),
                BuildScenarioProfile(
                    OfficeProfileId,
                    Resources.DefaultProfile_Office_Name,
                    Resources.DefaultProfile_Office_Note,
                    settingCollection,
                    s_officeProfileExtraSettingIds),
                BuildScenarioProfile(
                    GamingProfileId,
                    Resources.DefaultProfile_Gaming_Name,
                    Resources.DefaultProfile_Gaming_Note,
                    settingCollection,
                    s_gamingProfileExtraSettingIds),
                BuildScenarioProfile(
                    FamilyProfileId,
                    Resources.DefaultProfile_Family_Name,
                    Resources.DefaultProfile_Family_Note,
                    settingCollection,
                    s_familyProfileExtraSettingIds),
                BuildCategoryProfile(
                    AllSettingsProfileId,
                    Resources.DefaultProfile_AllSettings_Name,
                    Resources.DefaultProfile_AllSettings_Note,
                    settingCollection,
                    RecommendationType.Recommended | RecommendationType.LowImpacts | RecommendationType.HighImpacts)
            };
        }

        /// <summary>
        /// A setting is selected when its Recommendation shares any bit with the mask. With the All
        /// Settings mask Recommended|LowImpacts|HighImpacts, a setting flagged only LowImpacts
        /// gives a nonzero AND and is added. A setting that shares no flag with the mask is
        /// skipped.
        /// </summary>
        private static CustomProfile BuildCategoryProfile(string id, string name, string note, SettingCollection settingCollection, RecommendationType recommendation)
        {
            var profile = CreateBaseProfile(id, name, note);
            // Entries without an ID are skipped, since the ID becomes the stored Setting name.
            foreach (var setting in settingCollection.Where(s => s.ID != null && (s.Recommendation & recommendation) != 0))
            {
                // Duplicate catalog IDs produce duplicate entries here; ProfileExpectations.Build
                // keeps the first one.
                profile.Settings.Add(new Setting { Name = setting.ID, Value = true });
            }
            return profile;
        }

        private static CustomProfile BuildFactoryResetProfile(SettingCollection settingCollection)
        {
            // This stores every catalog setting that has an ID as false, the reverse of the
            // category builder.
            var profile = CreateBaseProfile(FactoryResetProfileId, Resources.DefaultProfile_FactoryReset_Name, Resources.DefaultProfile_FactoryReset_Note);
            foreach (var setting in settingCollection.Where(s => s.ID != null))
            {
                profile.Settings.Add(new Setting { Name = setting.ID, Value = false });
            }
            return profile;
        }

        private static CustomProfile BuildCuratedProfile(string id, string name, string note, SettingCollection settingCollection, HashSet<string> settingIds)
        {
            var profile = CreateBaseProfile(id, name, note);
            // Membership uses the set's own OrdinalIgnoreCase comparer, so the case of a catalog
            // ID need not match.
            foreach (var setting in settingCollection.Where(s => s.ID != null && settingIds.Contains(s.ID)))
            {
                profile.Settings.Add(new Setting { Name = setting.ID, Value = true });
            }
            return profile;
        }

        private static CustomProfile BuildScenarioProfile(string id, string name, string note, SettingCollection settingCollection, HashSet<string> extraSettingIds)
        {
            var profile = CreateBaseProfile(id, name, note);
            // The filter is the union of two tests: the Recommended flag or listing in
            // extraSettingIds. A scenario profile is therefore always a superset of the
            // Recommended profile built from the same catalog.
            foreach (var setting in settingCollection.Where(s => s.ID != null &&
                ((s.Recommendation & RecommendationType.Recommended) != 0 || extraSettingIds.Contains(s.ID))))
            {
                profile.Settings.Add(new Setting { Name = setting.ID, Value = true });
            }
            return profile;
        }

        private static CustomProfile CreateBaseProfile(string id, string name, string note)
        {
            // IsDefault true marks the profile as built-in. Hybrid mode means
            // ProfileExpectations.Build expects only the stored settings and leaves the rest
            // unspecified. The dates are DateTime.MinValue rather than the current time, so
            // repeated calls yield equal field values.
            return new CustomProfile
            {
                Id = id,
                Name = name,
                Note = note,
                IsDefault = true,
                IsTemporary = false,
                ApplicationMode = ProfileApplicationMode.Hybrid,
                CreatedDate = DateTime.MinValue,
                ModifiedDate = DateTime.MinValue
            };
        }
    }
}
