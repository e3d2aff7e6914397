using MelsaRa.ShutUp10.Lib.Premium.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Integration;

namespace MelsaRa.ShutUp10.Lib.Premium.Config
{
    /// <summary>
    /// Process-wide service slots; every property starts as null! and must be assigned at startup
    /// before first use, or callers hit a NullReferenceException.
    /// </summary>
    public class PremiumGlobals
    {
        public static CustomProfileManager CustomProfileManager { get; set; } = null!;

        /// <summary>   The single, authoritative record of which profile was applied
        ///             on the last run (and its restore baseline). </summary>
        public static ActiveProfileState ActiveProfile { get; set; } = null!;

        /// <summary>   Drift detection against the settings left behind by an
        ///             application run. History observability only - never changes
        ///             what is applied, restored or compared. </summary>
        public static ExternalChangeTracker ExternalChanges { get; set; } = null!;

        /// <summary>   Handles integration with the premium version of ShutUp10. </summary>
        public static PremiumIntegrationManager PremiumManager { get; set; } = null!;
    }
}
