using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using Microsoft.Win32;
using System;
using System.IO;
using System.Security;

namespace MelsaRa.ShutUp10.Lib.Engine.WinSys
{
    /// <summary>
    /// Why the last registry write failed.
    /// </summary>
    public enum RegistryWriteFailureKind
    {
        None,
        /// <summary>The setting has no valid registry data.</summary>
        InvalidSetting,
        /// <summary>The setting does not exist on this Windows build.</summary>
        BuildUnsupported,
        /// <summary>Windows refused the write (access denied or a protected key).</summary>
        AccessDenied,
        /// <summary>The user's hive is not loaded (the user logged off).</summary>
        UserHiveUnavailable,
        /// <summary>Any other I/O error.</summary>
        IOError
    }

    /// <summary>
    /// The engine's single path for setting reads and writes. Current-user keys go to
    /// HKEY_USERS\&lt;sid&gt; when Globals.GetCurrentUserSID names a user. The last write failure is
    /// kept per thread, since the pipe thread and watcher threads write at the same time.
    /// </summary>
    public static class OORegistry
    {
        [ThreadStatic]
        private static string? _lastWriteFailure;
        [ThreadStatic]
        private static RegistryWriteFailureKind _lastWriteFailureKind;

        public static string? LastWriteFailure => _lastWriteFailure;

        public static RegistryWriteFailureKind LastWriteFailureKind => _lastWriteFailureKind;

        public static void ClearLastWriteFailure()
        {
            _lastWriteFailure = null;
            _lastWriteFailureKind = RegistryWriteFailureKind.None;
        }

        internal static void SetLastWriteFailure(RegistryWriteFailureKind kind, string detail)
        {
            _lastWriteFailureKind = kind;
            _lastWriteFailure = detail;
        }

        /// <summary>
        /// The hive and path a key is read and written at, or null when the pinned user's hive is
        /// not loaded.
        /// </summary>
        private static (RegistryKey? hive, string path) Resolve(RegKey key)
        {
            if (key.RootKey == RegKeyType.LocalMachine)
                return (Registry.LocalMachine, key.SubKey ?? string.Empty);

            string? sid = Globals.GetCurrentUserSID?.Invoke();
            if (string.IsNullOrEmpty(sid))
                return (Registry.CurrentUser, key.SubKey ?? string.Empty);

            using (var userHive = Registry.Users.OpenSubKey(sid))
            {
                if (userHive == null)
                    return (null, sid);
            }
            return (Registry.Users, string.IsNullOrEmpty(key.SubKey) ? sid : sid + "\\" + key.SubKey);
        }

        /// <summary>
        /// Reads a value; null when the key or value does not exist or cannot be read.
        /// </summary>
        public static object? GetValue(RegKey key, string valueName)
        {
            try
            {
                var (hive, path) = Resolve(key);
                if (hive == null)
                    return null;
                using var regKey = hive.OpenSubKey(path, false);
                return regKey?.GetValue(valueName);
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a value, or deletes it when value is null.
        /// </summary>
        public static bool SetValue(RegKey key, string valueName, object? value, RegistryValueKind kind)
        {
            try
            {
                var (hive, path) = Resolve(key);
                if (hive == null)
                {
                    SetLastWriteFailure(RegistryWriteFailureKind.UserHiveUnavailable, $"the hive of user {path} is not loaded");
                    return false;
                }

                if (value == null)
                {
                    using var existing = hive.OpenSubKey(path, true);
                    existing?.DeleteValue(valueName, false);
                    return true;
                }

                using var regKey = hive.CreateSubKey(path, true);
                regKey.SetValue(valueName, value, kind);
                return true;
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException)
            {
                SetLastWriteFailure(RegistryWriteFailureKind.AccessDenied, $"{key}\\{valueName}: {ex.Message}");
                return false;
            }
            catch (IOException ex)
            {
                SetLastWriteFailure(RegistryWriteFailureKind.IOError, $"{key}\\{valueName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Deletes the key and each parent up to (not including) stopAt when they hold neither
        /// values nor sub keys. Returns the number of keys deleted.
        /// </summary>
        public static int DeleteEmptyKeys(RegKey key, string stopAt)
        {
            int deleted = 0;
            try
            {
                var (hive, path) = Resolve(key);
                if (hive == null)
                    return 0;
                string prefix = path.Substring(0, path.Length - (key.SubKey?.Length ?? 0));
                string current = key.SubKey ?? string.Empty;
                while (current.Length > stopAt.Length && current.StartsWith(stopAt + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    using (var regKey = hive.OpenSubKey(prefix + current, false))
                    {
                        if (regKey != null && (regKey.ValueCount > 0 || regKey.SubKeyCount > 0))
                            break;
                        if (regKey != null)
                        {
                            hive.DeleteSubKey(prefix + current, false);
                            deleted++;
                        }
                    }
                    current = current.Substring(0, current.LastIndexOf('\\'));
                }
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
                SetLastWriteFailure(RegistryWriteFailureKind.AccessDenied, $"{key}: {ex.Message}");
            }
            return deleted;
        }
    }

    /// <summary>
    /// Chooses how settings reach the registry in this process.
    /// </summary>
    public static class RegistryWrapperApp
    {
        /// <summary>
        /// With false the engine writes the registry itself (the service); the app's alternative
        /// write path through the service is dropped.
        /// </summary>
        public static void SetCallbacks(bool useAlternativeApplyAction)
        {
            if (!useAlternativeApplyAction)
                Globals.AlternativeApplyActionToRegistry = null;
        }
    }
}
