namespace MelsaRa.ShutUp10.Lib.Engine.Configuration
{
    /// <summary>
    /// The desktop program's configuration for the running process.
    /// </summary>
    public static class AppConfig
    {
        public static UserSettingsManager UserSettingsManager { get; set; } = new();

        public static StartParameters StartParameters { get; set; } = new();

        /// <summary>Whether custom profiles are available (set by the premium library).</summary>
        public static bool ProfilesEnabled { get; set; }
    }
}
