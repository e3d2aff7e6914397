using System;

namespace MelsaRa.ShutUp10.Service.Logic.AutoReapply
{
    internal static class WatcherKeyUtil
    {
        /// <summary>
        /// Extracts the user SID from a CurrentUser watcher key.
        /// Key format: "CurrentUser\S-1-5-21-..." -> returns "S-1-5-21-..."
        /// Returns null if the key is not a CurrentUser key.
        /// </summary>
        public static string? ExtractUserSidFromWatcherKey(string watcherKey)
        {
            if (string.IsNullOrEmpty(watcherKey)) return null;

            if (!watcherKey.StartsWith("CurrentUser\\", StringComparison.OrdinalIgnoreCase))
                return null;

            // Splitting into at most 3 parts keeps the rest of the path whole:
            // "CurrentUser\S-1-5-21-1\Software\X" gives "CurrentUser", "S-1-5-21-1" and
            // "Software\X".
            var parts = watcherKey.Split('\\', 3);
            if (parts.Length >= 2 && parts[1].StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                return parts[1];

            return null;
        }
    }
}
