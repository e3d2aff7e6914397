/*
 * Builds the list of interactive users whose registry hives are open under HKEY_USERS.
 * GetLoggedOnUsers walks the local WTS session array and keeps only active or disconnected
 * sessions. For each one it reads the user and domain names, turns them into a SID through
 * GetUserSid, and confirms the hive with IsUserHiveLoaded. Every failure is logged and the session
 * skipped, so the caller gets a possibly empty list and never an exception from enumeration. Each
 * surviving session becomes a UserSessionInfo.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Service.Logic.AutoReapply
{
    /// <summary>
    /// Represents information about a logged-on user session.
    /// </summary>
    internal class UserSessionInfo
    {
        /// <summary>
        /// Gets or sets the session ID.
        /// </summary>
        public int SessionId { get; set; }

        /// <summary>
        /// Gets or sets the user's SID.
        /// </summary>
        public string UserSid { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the domain name (empty for local users).
        /// </summary>
        public string DomainName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets whether the session is currently active.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets the full username in DOMAIN\Username or Username format.
        /// </summary>
        public string FullUserName
        {
            get
            {
                if (!string.IsNullOrEmpty(DomainName))
                {
                    return $"{DomainName}\\{UserName}";
                }
                return UserName;
            }
        }
    }

    /// <summary>
    /// Enumerates logged-on user sessions using WTS (Windows Terminal Services) API.
    /// Provides information about users currently logged into the system.
    /// </summary>
    internal class UserSessionEnumerator
    {
        #region WTS API

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] string? pServerName);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(IntPtr hServer);

        /// <summary>
        /// Returns nonzero on success, and the caller treats 0 as failure; Reserved must be 0 and
        /// Version must be 1.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern int WTSEnumerateSessions(
            IntPtr hServer,
            int Reserved,
            int Version,
            ref IntPtr ppSessionInfo,
            ref int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            int sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out uint pBytesReturned);

        /// <summary>
        /// This layout must match one element of the native session array, because the loop steps
        /// through that array by Marshal.SizeOf of this struct; adding or reordering fields would
        /// misread every entry after the first.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public string pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Members carry implicit values 0 to 9, matching the native state numbering, so the State
        /// comparisons depend on this exact order.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// The explicit values select the native info classes passed to WTSQuerySessionInformation;
        /// only these two queries are made.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7
        }

        #endregion

        /// <summary>
        /// Gets a list of all logged-on users with loaded registry hives.
        /// Only returns users whose hives are currently loaded (accessible via Registry.Users).
        /// </summary>
        public static List<UserSessionInfo> GetLoggedOnUsers()
        {
            var result = new List<UserSessionInfo>();
            IntPtr hServer = WTSOpenServer(null);
            IntPtr pSessionInfo = IntPtr.Zero;

            try
            {
                int sessionCount = 0;
                // On failure the empty list returns at once, but the finally block still frees the
                // array if one was set and closes the server handle.
                if (WTSEnumerateSessions(hServer, 0, 1, ref pSessionInfo, ref sessionCount) == 0)
                {
                    Logging.Internals.Log?.Debug("WTSEnumerateSessions failed");
                    return result;
                }

                // This is the stride between array elements; with 3 sessions the loop reads at
                // offsets 0, size and 2×size from pSessionInfo.
                int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr current = pSessionInfo;

                for (int i = 0; i < sessionCount; i++)
                {
                    WTS_SESSION_INFO si;
                    try
                    {
                        si = Marshal.PtrToStructure<WTS_SESSION_INFO>(current);
                    }
                    catch (Exception ex)
                    {
                        // The pointer still advances past an unreadable entry, so the following
                        // entries stay aligned with their real positions.
                        Logging.Internals.Log?.Debug(ex, "Error reading session info at index {0} - invalid session data", i);
                        current += dataSize;
                        continue;
                    }
                    current += dataSize;

                    // Only process active or disconnected sessions
                    if (si.State == WTS_CONNECTSTATE_CLASS.WTSActive ||
                        si.State == WTS_CONNECTSTATE_CLASS.WTSDisconnected)
                    {
                        try
                        {
                            // Get username
                            IntPtr pUserName;
                            uint bytesReturned;

                            // A failed query gives no buffer to free, so continue moves straight
                            // to the next session.
                            if (!WTSQuerySessionInformation(
                                hServer,
                                si.SessionID,
                                WTS_INFO_CLASS.WTSUserName,
                                out pUserName,
                                out bytesReturned))
                            {
                                continue;
                            }

                            string? userName;
                            try
                            {
                                userName = Marshal.PtrToStringAnsi(pUserName);
                            }
                            finally
                            {
                                // The string has already been copied into managed memory, so the
                                // native buffer is released even if the copy throws.
                                WTSFreeMemory(pUserName);
                            }

                            // Skip empty usernames
                            if (string.IsNullOrWhiteSpace(userName))
                                continue;

                            // Get domain name
                            IntPtr pDomain;
                            // A session whose domain cannot be read is skipped, even though its
                            // user name was found.
                            if (!WTSQuerySessionInformation(
                                hServer,
                                si.SessionID,
                                WTS_INFO_CLASS.WTSDomainName,
                                out pDomain,
                                out bytesReturned))
                            {
                                continue;
                            }

                            string? domain;
                            try
                            {
                                domain = Marshal.PtrToStringAnsi(pDomain);
                            }
                            finally
                            {
                                WTSFreeMemory(pDomain);
                            }

                            // Get SID for this user
                            string? userSid = GetUserSid(domain, userName);
                            
                            // GetUserSid reports every failure as an empty string rather than null
                            // or an exception, so one check covers them all.
                            if (string.IsNullOrEmpty(userSid))
                            {
                                Logging.Internals.Log?.Debug("Could not get SID for user {0}\\{1}", domain, userName);
                                continue;
                            }

                            // Verify user's hive is actually loaded
                            if (!IsUserHiveLoaded(userSid))
                            {
                                Logging.Internals.Log?.Debug("User hive not loaded for {0} (SID: {1})", userName, userSid);
                                continue;
                            }

                            // Only the two kept states reach this point, so IsActive false here
                            // always means a disconnected session.
                            var userInfo = new UserSessionInfo
                            {
                                UserSid = userSid,
                                UserName = userName,
                                DomainName = domain ?? string.Empty,
                                SessionId = si.SessionID,
                                IsActive = si.State == WTS_CONNECTSTATE_CLASS.WTSActive
                            };

                            result.Add(userInfo);
                            Logging.Internals.Log?.Debug("Found logged-on user: {0}\\{1} (SID: {2}, Session: {3})", 
                                domain, userName, userSid, si.SessionID);
                        }
                        catch (Exception ex)
                        {
                            // Catching per session means one failing session does not stop the
                            // rest of the loop.
                            Logging.Internals.Log?.Debug(ex, "Error processing session {0}", si.SessionID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug(ex, "Error enumerating user sessions");
            }
            finally
            {
                // The guard skips the free when enumeration never filled the pointer; the server
                // handle is closed on every path.
                if (pSessionInfo != IntPtr.Zero)
                {
                    WTSFreeMemory(pSessionInfo);
                }
                WTSCloseServer(hServer);
            }

            Logging.Internals.Log?.Debug("Found {0} logged-on users with loaded hives", result.Count);
            return result;
        }

        /// <summary>
        /// Gets the SID for a user by looking up their account.
        /// </summary>
        private static string GetUserSid(string? domain, string userName)
        {
            // Never throws; any translation error becomes an empty string, which the caller takes
            // as "no SID".
            try
            {
                // Try to translate account name to SID
                var account = new NTAccount(string.IsNullOrEmpty(domain) ? userName : $"{domain}\\{userName}");
                // Translate throws for names it cannot map, which lands in the catch; a result
                // that is not a SecurityIdentifier also gives an empty string.
                var sid = account.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                
                return sid?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug(ex, "Error getting SID for user {0}\\{1}", domain, userName);
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks if a user's hive is currently loaded and accessible.
        /// A loaded hive is accessible via Registry.Users["{SID}"].
        /// </summary>
        internal static bool IsUserHiveLoaded(string userSid)
        {
            try
            {
                // HKEY_USERS holds a subkey named by the SID only while that hive is loaded, so
                // OpenSubKey returning null means not loaded; the key is disposed straight away
                // because it only serves as a probe.
                using var testKey = Registry.Users.OpenSubKey(userSid);
                return testKey != null;
            }
            catch
            {
                // An access error is treated the same as an unloaded hive, so the user is left out
                // rather than reported.
                return false;
            }
        }
    }
}
