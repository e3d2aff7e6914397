namespace MelsaRa.ShutUp10.Lib.Engine.Configuration
{
    /// <summary>
    /// Update events signalled to the running main window, which shows one notification for each.
    /// </summary>
    public class SignalNotifications
    {
        public bool? UpdateCheckChanged { get; set; }

        public bool? AppUpdateAvailable { get; set; }

        public bool? ConfigUpdateAvailable { get; set; }

        public bool? AppUpdateFailed { get; set; }

        public bool? ConfigUpdateFailed { get; set; }

        /// <summary>Whether any update notification waits to be shown.</summary>
        public bool? IsSignaled => AppUpdateAvailable == true || ConfigUpdateAvailable == true
            || AppUpdateFailed == true || ConfigUpdateFailed == true;
    }
}
