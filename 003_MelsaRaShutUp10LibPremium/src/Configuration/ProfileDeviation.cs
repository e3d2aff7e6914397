using System;

namespace MelsaRa.ShutUp10.Lib.Premium.Configuration
{
    /// <summary>
    /// The origin a profile deviation is attributed to.
    /// </summary>
    public enum ProfileDeviationOrigin
    {
        /// <summary>
        /// No specific origin is known.
        /// </summary>
        Unknown,

        /// <summary>
        /// Changed outside the program's own operations.
        /// </summary>
        Outside,

        /// <summary>
        /// Attributed to Windows Defender.
        /// </summary>
        Defender
    }

    /// <summary>
    /// A computed deviation of a setting from the active profile's expectation.
    /// </summary>
    public sealed class ProfileDeviation
    {
        public ProfileDeviation(string settingId, bool profileValue, bool currentValue, ProfileDeviationOrigin origin, DateTime? detectedUtc)
        {
            SettingId = settingId;
            ProfileValue = profileValue;
            CurrentValue = currentValue;
            Origin = origin;
            DetectedUtc = detectedUtc;
        }

        public string SettingId { get; }
        public bool ProfileValue { get; }
        public bool CurrentValue { get; }
        public ProfileDeviationOrigin Origin { get; }
        public DateTime? DetectedUtc { get; }
    }
}
