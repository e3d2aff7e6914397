using Microsoft.Win32;
using System;
using System.Management;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Service.Logic
{
    /// <summary>
    /// Creates a system restore point (checkpoint).
    ///
    /// Important: Windows rate-limits automatic restore points to one per 24 hours -- the limit is controlled
    /// by the registry SystemRestorePointCreationFrequency (default 86400 seconds = 1 day). The service temporarily
    /// sets it to 0 for the duration of the restore-point creation.
    /// </summary>
    public static class SystemRestorePointCreator
    {
        private const string SYSTEM_RESTORE = "SystemRestore";
        private const string CREATE_RESTORE_POINT = "CreateRestorePoint";
        private const string DESCRIPTION_KEY = "Description";
        private const string RESTORE_POINT_TYPE_KEY = "RestorePointType";
        private const string EVENT_TYPE_KEY = "EventType";
        private const string DEFAULT_DESCRIPTION = "O&O ShutUp10";

        // WMI CreateRestorePoint: RestorePointType 7 = CHECKPOINT;
        // BeginSystemChange/EndSystemChange use event type 100/101.
        private const int RestoreTypeCheckpoint = 7;
        private const short BeginSystemChange = 100;
        private const short EndSystemChange = 101;

        private const string SYSTEM_RESTORE_REG_PATH =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";

        private const string CREATION_FREQUENCY_VALUE = "SystemRestorePointCreationFrequency";

        /// <summary>
        /// Creates a restore point with the given description. Temporarily disables the once-per-day frequency
        /// limit during the call and restores it afterwards. Returns true on success.
        /// </summary>
        public static bool Create(string description)
        {
            // A null, empty or whitespace-only description falls back to the default, so WMI never
            // gets a blank Description.
            var safeDesc = string.IsNullOrWhiteSpace(description) ? DEFAULT_DESCRIPTION : description;

            // null means "value absent"
            uint? oldFrequency = null;
            // While this stays null, the finally block deletes the registry value instead of
            // writing one back.
            try
            {
                Internals.Log?.Debug("Starting SRP creation: \"{0}\"", safeDesc);

                // Save the current creation frequency (restored in finally)
                oldFrequency = GetCreationFrequency();

                // Set it to 0 for the duration of this call (restore point actions ignore the 24h rate limit)
                SetCreationFrequency(0);

                // Windows 11+ tries an enhanced WMI creation call first
                if (IsWindows11OrLater())
                {
                    Internals.Log?.Debug("Windows 11+ detected, trying enhanced WMI");
                    // A false result from the enhanced path is not final. It falls through to the
                    // traditional path below.
                    if (CreateViaEnhancedWmi(safeDesc))
                    {
                        Internals.Log?.Debug("SRP created successfully via enhanced WMI");
                        return true;
                    }
                }

                // Fallback: traditional Begin/EndSystemChange
                Internals.Log?.Debug("Trying traditional WMI for SRP creation");
                // Reached on builds below 22000, or when the enhanced path returned false.
                var result = CreateViaTraditionalWmi(safeDesc);
                Internals.Log?.Debug("Traditional WMI SRP creation result: {0}", result);
                return result;
            }
            catch (Exception e)
            {
                Internals.Log?.Error(e, "Failed to create system restore point");
                // The finally block still runs after this return, so the frequency value is reset
                // on failure too.
                return false;
            }
            finally
            {
                // Always put the original registry value back (or delete it if it didn't exist)
                RestoreCreationFrequency(oldFrequency);
            }
        }

        /// <summary>Detect Windows 11 (build 22000) or later.</summary>
        private static bool IsWindows11OrLater()
        {
            try
            {
                var version = Environment.OSVersion.Version;
                // Both parts are required. For example, 10.0.19045 gives false and 10.0.22631
                // gives true.
                return version.Major >= 10 && version.Build >= 22000;
            }
            catch
            {
                // An unreadable version is treated as older Windows, so only the traditional path
                // runs.
                return false;
            }
        }

        /// <summary>
        /// Windows 11 path: connect to root\default with enhanced privileges, then call
        /// CreateRestorePoint with EventType 100 (BeginSystemChange) and 101 (EndSystemChange).
        /// </summary>
        private static bool CreateViaEnhancedWmi(string description)
        {
            try
            {
                // The traditional path uses default connection options. This one asks for
                // privacy-level packet authentication and enables the caller's token privileges on
                // the connection.
                var connectionOptions = new ConnectionOptions
                {
                    Impersonation = ImpersonationLevel.Impersonate,
                    Authentication = AuthenticationLevel.PacketPrivacy,
                    EnablePrivileges = true,
                };

                var managementScope = new ManagementScope(@"root\default", connectionOptions);
                // Connect throws on failure. The catch below turns that into false, which triggers
                // the traditional fallback.
                managementScope.Connect();

                using (var managementClass = new ManagementClass(
                    scope:       managementScope,
                    path:        new ManagementPath(SYSTEM_RESTORE),
                    options:     new ObjectGetOptions()))
                {
                    var methodParameters = managementClass.GetMethodParameters(CREATE_RESTORE_POINT);
                    methodParameters[DESCRIPTION_KEY]       = description;
                    // One parameter object serves both calls. Only EventType changes between them,
                    // so Description and RestorePointType are the same for Begin and End.
                    methodParameters[RESTORE_POINT_TYPE_KEY] = RestoreTypeCheckpoint;

                    // BeginSystemChange
                    methodParameters[EVENT_TYPE_KEY] = BeginSystemChange;
                    var result = managementClass.InvokeMethod(CREATE_RESTORE_POINT, methodParameters, null);
                    // Only a non-zero ReturnValue aborts. A null result or a missing ReturnValue
                    // counts as success.
                    if (result?["ReturnValue"] is { } begin)
                    {
                        // Convert.ToUInt32 accepts whichever boxed integer type WMI returns.
                        var beginVal = Convert.ToUInt32(begin);
                        Internals.Log?.Debug("Enhanced WMI BeginSystemChange returned: {0}", beginVal);
                        if (beginVal != 0)
                            return false;
                    }

                    // EndSystemChange (finalizes the restore point)
                    methodParameters[EVENT_TYPE_KEY] = EndSystemChange;
                    result = managementClass.InvokeMethod(CREATE_RESTORE_POINT, methodParameters, null);
                    if (result?["ReturnValue"] is { } end)
                    {
                        var endVal = Convert.ToUInt32(end);
                        Internals.Log?.Debug("Enhanced WMI EndSystemChange returned: {0}", endVal);
                        if (endVal != 0)
                            return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("Enhanced WMI SRP creation failed, will try traditional: {0}", e.Message);
                // Only the message is logged here; the traditional path logs the full exception.
                return false;
            }
        }

        /// <summary>
        /// Traditional WMI fallback: Begin/EndSystemChange on root\default SystemRestore.
        /// </summary>
        private static bool CreateViaTraditionalWmi(string description)
        {
            try
            {
                // No explicit Connect call and no ConnectionOptions: the scope connects on first
                // use with default settings.
                using var managementClass = new ManagementClass(
                    scope:       new ManagementScope(@"root\default"),
                    path:        new ManagementPath(SYSTEM_RESTORE),
                    options:     new ObjectGetOptions());

                var methodParameters = managementClass.GetMethodParameters(CREATE_RESTORE_POINT);
                methodParameters[DESCRIPTION_KEY]       = description;
                methodParameters[RESTORE_POINT_TYPE_KEY] = RestoreTypeCheckpoint;

                // BeginSystemChange
                methodParameters[EVENT_TYPE_KEY] = BeginSystemChange;
                Internals.Log?.Debug("Traditional WMI: invoking BeginSystemChange");
                var result = managementClass.InvokeMethod(CREATE_RESTORE_POINT, methodParameters, null);
                if (result?["ReturnValue"] is { } begin)
                {
                    var beginVal = Convert.ToUInt32(begin);
                    Internals.Log?.Debug("Traditional WMI BeginSystemChange returned: {0}", beginVal);
                    if (beginVal != 0)
                        return false;
                }

                // EndSystemChange
                methodParameters[EVENT_TYPE_KEY] = EndSystemChange;
                Internals.Log?.Debug("Traditional WMI: invoking EndSystemChange");
                result = managementClass.InvokeMethod(CREATE_RESTORE_POINT, methodParameters, null);
                if (result?["ReturnValue"] is { } end)
                {
                    var endVal = Convert.ToUInt32(end);
                    Internals.Log?.Debug("Traditional WMI EndSystemChange returned: {0}", endVal);
                    if (endVal != 0)
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Internals.Log?.Debug(e, "Traditional WMI SRP creation failed");
                return false;
            }
        }

        private static uint? GetCreationFrequency()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(SYSTEM_RESTORE_REG_PATH);
                // A missing key or missing value both yield null from here.
                var raw = key?.GetValue(CREATION_FREQUENCY_VALUE);
                if (raw != null)
                    return Convert.ToUInt32(raw);
            }
            catch
            {
                // Key missing or access denied: treat as "not set"
            }

            // Null covers both "value absent" and "could not read". The caller treats both by
            // deleting the value afterwards.
            return null;
        }

        private static void SetCreationFrequency(uint value)
        {
            try
            {
                // OpenSubKey does not create the key. If the key is missing, key is null and
                // nothing is written, without an error.
                using var key = Registry.LocalMachine.OpenSubKey(SYSTEM_RESTORE_REG_PATH, true);
                key?.SetValue(CREATION_FREQUENCY_VALUE, value, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("Failed to set SystemRestorePointCreationFrequency: {0}", e.Message);
            }
        }

        /// <summary>
        /// Restores the saved registry value, or deletes it if there was no value before.
        /// </summary>
        private static void RestoreCreationFrequency(uint? oldValue)
        {
            if (oldValue.HasValue)
            {
                // Writes the saved number back as a DWORD, whatever kind the value had before.
                SetCreationFrequency(oldValue.Value);
                return;
            }

            DeleteCreationFrequency();
        }

        private static void DeleteCreationFrequency()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(SYSTEM_RESTORE_REG_PATH, true);
                // Passing false means an already-absent value is a no-op and does not throw.
                key?.DeleteValue(CREATION_FREQUENCY_VALUE, false);
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("Failed to delete SystemRestorePointCreationFrequency: {0}", e.Message);
            }
        }
    }
}
