using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Premium.Properties;
using System;
using System.Diagnostics;

namespace MelsaRa.ShutUp10.Lib.Premium.Config
{
    ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>   Manager for user app autostart. </summary>
    public static class AutostartManager
    {
        /// <summary>
        /// The relative path is opened under both HKCU and HKLM, so one constant serves both the
        /// per-user and the machine-wide entry.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // The value name we use in Run keys. Must not collide with other autostart entries.
        private const string ValueName = "OOShutUp10";

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Applies the autostart mode by writing or removing the appropriate Run key entry. </summary>
        /// <param name="mode"> The autostart mode to apply. </param>
        /// <returns>   True on success; false on registry access failure. </returns>
        public static bool ApplyAutostartMode(AutostartMode mode)
        {
            // Any exception from the removals or the write ends as false with an error log;
            // callers never see the exception itself.
            try
            {
                // Always clear both locations first so a switch from one mode to another
                // (e.g. user -> none, or none -> admin) does not leave a stale entry behind.
                RemoveAutostartEntry(Registry.CurrentUser);
                // Removal under HKLM without elevation is swallowed inside RemoveAutostartEntry,
                // so a per-user switch still proceeds and a stale machine entry can remain.
                RemoveAutostartEntry(Registry.LocalMachine);

                // Success depends only on the write for the chosen mode; a failed removal does not
                // turn the result false.
                switch (mode)
                {
                    case AutostartMode.User:
                        return SetAutostartEntry(Registry.CurrentUser);

                    case AutostartMode.Admin:
                        return SetAutostartEntry(Registry.LocalMachine);

                    case AutostartMode.None:
                    // Unknown enum values are treated like None: both entries are gone and the
                    // call reports success.
                    default:
                        return true;  // removal already done above
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"Failed to apply autostart mode '{mode}': {ex.Message}");
                return false;
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Verifies that the autostart entry still exists and points to the correct target.
        /// If registered for the current user but the path has changed, it is automatically
        /// re-created. Without an entry (autostart turned off) nothing is written. If registered
        /// under HKLM, silently skips because re-creation on every startup would mask intentional
        /// admin removal.
        /// </summary>
        /// <returns> True if the entry is absent, or present and correct; false on error. </returns>
        public static bool EnsureAutostartEnabled()
        {
            // The order matters: an HKLM entry counts as enough even when its command points
            // elsewhere, and only the per-user entry is compared and rewritten.
            try
            {
                // HasAutostartEntry returns false on access errors, so an unreadable HKLM key
                // falls through to the per-user check and may create an HKCU entry alongside it.
                if (HasAutostartEntry(Registry.LocalMachine))
                {
                    Logging.Internals.Log?.Debug("Autostart verification: HKLM entry present - no action needed.");
                    return true;
                }

                if (!HasAutostartEntry(Registry.CurrentUser) || HasCorrectAutostartEntry(Registry.CurrentUser))
                {
                    Logging.Internals.Log?.Debug("Autostart verification: HKCU entry absent or correct.");
                    return true;
                }

                // Entry pointing to wrong path - auto-correct.
                Logging.Internals.Log?.Debug("Autostart verification: HKCU entry incorrect - re-enabling autostart for current user.");
                bool success = SetAutostartEntry(Registry.CurrentUser);
                if (!success)
                {
                    Logging.Internals.Log?.Error(Resources.Autostart_VerifyFailed);
                }
                return success;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"Autostart verification failed: {ex.Message}");
                return false;
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Gets the current autostart mode derived from the Windows registry. </summary>
        /// <returns>   The current autostart mode. Returns None if no entry exists. </returns>
        public static AutostartMode GetCurrentAutostartMode()
        {
            // Errors are only logged at debug level and reported as None, so callers cannot tell
            // "no entry" from "could not read".
            try
            {
                // Check admin (HKLM) first since it takes precedence.
                if (HasAutostartEntry(Registry.LocalMachine))
                    return AutostartMode.Admin;

                // When both roots hold an entry, Admin wins because HKLM is checked first.
                if (HasAutostartEntry(Registry.CurrentUser))
                    return AutostartMode.User;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"Error reading autostart state: {ex.Message}");
            }

            return AutostartMode.None;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Writes the autostart command to the specified registry root. </summary>
        private static bool SetAutostartEntry(RegistryKey rootKey)
        {
            try
            {
                // OpenSubKey returns null when the Run key is absent; the key is never created
                // here, so a missing Run key means failure.
                using var runKey = rootKey.OpenSubKey(RunKeyPath, writable: true);
                if (runKey == null)
                {
                    Logging.Internals.Log?.Debug($"Cannot open Run key under {rootKey.Name} for writing.");
                    return false;
                }
                // SetValue overwrites any existing value with the same name, which is how a stale
                // path gets repaired.
                runKey.SetValue(ValueName, AutostartCommand, RegistryValueKind.String);
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logging.Internals.Log?.Debug($"Insufficient permissions to write autostart entry under {rootKey.Name}: {ex.Message}");
                return false;
            }
            catch (System.Security.SecurityException ex)
            {
                Logging.Internals.Log?.Debug($"Security error writing autostart entry under {rootKey.Name}: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"Error writing autostart entry under {rootKey.Name}: {ex.Message}");
                return false;
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Removes the autostart entry from the specified registry root. </summary>
        private static void RemoveAutostartEntry(RegistryKey rootKey)
        {
            try
            {
                using var runKey = rootKey.OpenSubKey(RunKeyPath, writable: true);
                if (runKey == null) return;  // key does not exist, nothing to remove

                // The existence check plus throwOnMissingValue: false make removal idempotent when
                // the value is already gone.
                if (runKey.GetValue(ValueName) != null)
                {
                    runKey.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Silently ignore - we can't remove if we don't have permissions.
            }
            catch (System.Security.SecurityException)
            {
                // Silently ignore - we can't remove if we don't have permissions.
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug($"Error removing autostart entry from {rootKey.Name}: {ex.Message}");
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Returns true if an autostart value exists under the specified registry root. </summary>
        private static bool HasAutostartEntry(RegistryKey rootKey)
        {
            try
            {
                using var runKey = rootKey.OpenSubKey(RunKeyPath, writable: false);
                // Only presence is tested, not the command text; a value of any type counts as an
                // entry.
                return runKey?.GetValue(ValueName) != null;
            }
            catch
            {
                return false;  // key not found or access denied, assume no entry
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Returns true only when the autostart value exists under the specified
        ///             registry root AND its command line points to the current executable. </summary>
        private static bool HasCorrectAutostartEntry(RegistryKey rootKey)
        {
            try
            {
                using var runKey = rootKey.OpenSubKey(RunKeyPath, writable: false);
                // A non-string value (e.g. a binary or DWORD written by something else) is treated
                // as incorrect and will be overwritten.
                if (runKey?.GetValue(ValueName) is not string cmd)
                {
                    return false;
                }
                // Paths on Windows are case-insensitive, so a case-only difference does not
                // trigger a rewrite; quoting and the /AUTOSTART switch must still match exactly.
                return string.Equals(cmd, AutostartCommand, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>   Gets the autostart command line for the current executable. </summary>
        private static string AutostartCommand
        {
            get
            {
                // MainModule can be null; the fallback assumes the executable name inside the base
                // directory, which already ends in a separator.
                string exePath = Process.GetCurrentProcess().MainModule?.FileName
                                 ?? AppDomain.CurrentDomain.BaseDirectory + "TALVIRA10.exe";
                // The path is quoted so a path with spaces is not split by the shell when the Run
                // entry is launched.
                return $"\"{exePath}\" /AUTOSTART";
            }
        }

    }
}
