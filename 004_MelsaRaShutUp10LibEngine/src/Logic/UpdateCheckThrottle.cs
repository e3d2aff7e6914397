namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// Decides whether a manual update check may run, from the times of the last automatic and
    /// the last manual check.
    /// </summary>
    public static class UpdateCheckThrottle
    {
        /// <summary>The later of the two check times, or null when neither ran.</summary>
        public static DateTime? LastCheckUtc(DateTime? lastCheckUtc, DateTime? lastManualCheckUtc)
        {
            if (lastCheckUtc == null)
                return lastManualCheckUtc;
            if (lastManualCheckUtc == null)
                return lastCheckUtc;
            return lastCheckUtc > lastManualCheckUtc ? lastCheckUtc : lastManualCheckUtc;
        }

        /// <summary>
        /// True while less than the minimum interval has passed since the last check. A check time
        /// in the future (the clock was set back) does not throttle.
        /// </summary>
        public static bool IsThrottled(DateTime? lastCheckUtc, DateTime? lastManualCheckUtc, DateTime nowUtc, TimeSpan minimumInterval)
        {
            var last = LastCheckUtc(lastCheckUtc, lastManualCheckUtc);
            return last.HasValue && last.Value <= nowUtc && nowUtc - last.Value < minimumInterval;
        }
    }
}
