namespace MelsaRa.ShutUp10.Lib.Engine.Config.Settings
{
    /// <summary>
    /// How a custom profile is applied and checked. The callers use several names for the two
    /// behaviours; the names that mean one behaviour are aliases.
    /// </summary>
    public enum ProfileApplicationMode
    {
        /// <summary>Only the settings listed in the profile are applied and expected.</summary>
        AddOnly = 0,
        ApplyCurrentStateWithoutReset = AddOnly,
        ApplyFixedAndSubmenu = AddOnly,
        Hybrid = AddOnly,

        /// <summary>The profile is the complete state: settings not listed are reset and expected off.</summary>
        ReplaceAll = 1,
        RestoreProfileState = ReplaceAll,
        TrueProfile = ReplaceAll
    }

    /// <summary>
    /// How the active profile came to be applied.
    /// </summary>
    public enum ActiveProfileOrigin
    {
        Unknown = 0,
        Wizard,
        CurrentSettings,
        Manual,
        UserSelected
    }

    /// <summary>
    /// One entry of a custom profile: a setting ID and the state the profile gives it.
    /// </summary>
    public class Setting
    {
        public string Name { get; set; } = string.Empty;

        public bool? Value { get; set; }
    }

    /// <summary>
    /// A setting whose state was found to deviate from the active profile, with the time it was
    /// first seen.
    /// </summary>
    public class ExternalChangeEntry
    {
        public string ID { get; set; } = string.Empty;

        public DateTime DetectedUtc { get; set; }
    }
}
