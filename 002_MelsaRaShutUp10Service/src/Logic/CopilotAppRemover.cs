using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using System.Text.RegularExpressions;
using MelsaRa.ShutUp10.Service.Logic.AutoReapply;

namespace MelsaRa.ShutUp10.Service.Logic;

/// <summary>
/// Removes Copilot Windows App (Store/MSIX) and desktop (Win32) apps.
/// All removal runs as Windows service, so no user impersonation needed.
/// </summary>
internal static class CopilotAppRemover
{
    /// <summary>
    /// Family name prefixes that identify Copilot-related Windows Apps.
    /// </summary>
    private static readonly List<string> CopilotFamilyNamePrefixes = new()
    {
        "Microsoft.Windows.Ai.Copilot",
        "Microsoft.Copilot",
        "Microsoft.MicrosoftOfficeHub_8wekyb3d8bbwe"
    };

    /// <summary>
    /// Desktop app display name prefixes identifying the Copilot desktop app.
    /// </summary>
    private static readonly List<string> CopilotDesktopAppNamePrefixes = new()
    {
        "Microsoft Copilot",
        "Copilot"
    };

    /// <summary>
    /// Removes Copilot Windows Apps and Desktop Apps and verifies the result.
    /// </summary>
    public static bool RemoveAllCopilotApps()
    {
        Internals.Log?.Debug("CopilotAppRemover: Starting removal of all Copilot apps");

        // Both passes always run: a failure in the Windows App pass does not skip the desktop
        // pass. Their results go only to the log, and the return value comes solely from the
        // verification below.
        var windowsAppResult = RemoveWindowsApps();
        var desktopAppResult = RemoveDesktopApps();
        Internals.Log?.Debug("CopilotAppRemover: Removal pass complete. WindowsApps={0}, DesktopApps={1}",
            windowsAppResult ? "OK" : "Error", desktopAppResult ? "OK" : "Error");

        Internals.Log?.Debug("CopilotAppRemover: Verifying actual state after removal");

        // Retry with increasing delays. Removal can take several seconds to complete
        // asynchronously, especially on systems with many installed apps.
        int[] retryDelaysMs = { 1000, 2000, 3000, 5000 };

        // The delays add up. The last check runs about 11 s (1+2+3+5) after removal, so a full
        // failure blocks the caller for at least that long plus scan time.
        for (int attempt = 0; attempt < retryDelaysMs.Length; attempt++)
        {
            // The sleep comes before the first check, so even a system with nothing left waits at
            // least 1 s.
            Thread.Sleep(retryDelaysMs[attempt]);

            if (!HasRemainingCopilotApps())
            {
                Internals.Log?.Debug("CopilotAppRemover: Verification passed on attempt {0} (delay {1}ms) - all apps removed",
                    attempt + 1, retryDelaysMs[attempt]);
                return true;
            }

            Internals.Log?.Debug("CopilotAppRemover: Verification attempt {0}/{1} - apps still detected, retrying",
                attempt + 1, retryDelaysMs.Length);
        }

        Internals.Log?.Debug("CopilotAppRemover: Verification failed - Copilot apps still remain after all retries");
        return false;
    }

    #region Windows Apps (MSIX)

    private static bool RemoveWindowsApps()
    {
        try
        {
            Internals.Log?.Debug("CopilotAppRemover: Starting Windows App (MSIX) removal");

            // App packages (WinRT) exist on Windows only; elsewhere the runtime's finalizer would end the process.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("App packages exist on Windows only");
            var packageManager = new PackageManager();
            bool hadErrors = false;
            int removedCount = 0;
            // Shared by both passes, so a package listed for all users is not removed again for
            // each user. Names are compared case-insensitively.
            var removedPackageFullNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // First pass: remove all-users packages (provisioned / installed for any user)
            foreach (var package in packageManager.FindPackages())
            {
                // Framework packages are skipped even when their family name matches a prefix.
                if (package.IsFramework)
                {
                    continue;
                }

                if (IsCopilotPackage(package.Id.FamilyName))
                {
                    var packageFullName = package.Id.FullName;
                    // A name is recorded before its removal is tried. A package whose removal
                    // failed is therefore not tried again in the per-user pass.
                    if (removedPackageFullNames.Add(packageFullName))
                    {
                        Internals.Log?.Debug("CopilotAppRemover: Removing package {0}", packageFullName);
                        if (!RemovePackage(packageManager, packageFullName))
                        {
                            hadErrors = true;
                        }
                        else
                        {
                            removedCount++;
                        }
                    }
                }
            }

            // Second pass: remove per-user packages for all logged-in users (e.g. Copilot installed via Settings app)
            try
            {
                var sessions = UserSessionEnumerator.GetLoggedOnUsers();
                foreach (var session in sessions)
                {
                    Internals.Log?.Debug("CopilotAppRemover: Scanning per-user packages for {0} (SID: {1})",
                        session.FullUserName, session.UserSid);

                    try
                    {
                        foreach (var package in packageManager.FindPackagesForUser(session.UserSid))
                        {
                            if (package.IsFramework)
                            {
                                continue;
                            }

                            if (IsCopilotPackage(package.Id.FamilyName))
                            {
                                var packageFullName = package.Id.FullName;
                                if (removedPackageFullNames.Add(packageFullName))
                                {
                                    Internals.Log?.Debug("CopilotAppRemover: Removing per-user package {0} (user: {1})",
                                        packageFullName, session.UserSid);
                                    if (!RemovePackage(packageManager, packageFullName))
                                    {
                                        hadErrors = true;
                                    }
                                    else
                                    {
                                        removedCount++;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception userEx)
                    {
                        // A per-user scan error is logged without setting hadErrors, and the next
                        // session is still scanned.
                        Internals.Log?.Debug("CopilotAppRemover: Error scanning packages for user {0}: [{1}] {2}",
                            session.UserSid, userEx.GetType().Name, userEx.Message);
                    }
                }
            }
            catch (Exception enumEx)
            {
                // A failure to enumerate sessions leaves hadErrors unchanged, so this pass can
                // still return true.
                Internals.Log?.Debug("CopilotAppRemover: Error enumerating user sessions for per-user removal: {0}",
                    enumEx.Message);
            }

            // Failures is logged as the hadErrors flag, not as a count.
            Internals.Log?.Debug("CopilotAppRemover: Windows App removal complete. Removed: {0}, Failures: {1}", removedCount, hadErrors);
            return !hadErrors;
        }
        catch (Exception ex)
        {
            // An exception outside the per-user block, for example from the all-users query, fails
            // the whole pass.
            Internals.Log?.Debug(ex, "CopilotAppRemover: Failed to remove Windows Apps");
            return false;
        }
    }

    #endregion

    #region Desktop Apps (Win32)

    private static bool RemoveDesktopApps()
    {
        try
        {
            Internals.Log?.Debug("CopilotAppRemover: Starting Desktop App (Win32) removal");

            var desktopApps = FindCopilotDesktopApps();

            // Finding no matching entries counts as success.
            if (desktopApps.Count == 0)
            {
                Internals.Log?.Debug("CopilotAppRemover: No Copilot Desktop Apps found");
                return true;
            }

            bool hadErrors = false;
            int removedCount = 0;

            foreach (var app in desktopApps)
            {
                Internals.Log?.Debug("CopilotAppRemover: Removing desktop app '{0}'", app.DisplayName);

                // RemoveDesktopApp always returns false for per-user entries. Any match under
                // HKEY_USERS therefore makes this pass report an error.
                if (!RemoveDesktopApp(app.UninstallString, app.IsMachineWide))
                {
                    hadErrors = true;
                }
                else
                {
                    removedCount++;
                }
            }

            Internals.Log?.Debug("CopilotAppRemover: Desktop App removal complete. Removed: {0}, Failures: {1}", removedCount, hadErrors);
            return !hadErrors;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug(ex, "CopilotAppRemover: Failed to remove Desktop Apps");
            return false;
        }
    }

    /// <summary>
    /// Finds Copilot Desktop Apps in Registry, including the session/user apps that can
    /// still exist after the Windows Apps have been removed. Results carry whether the
    /// entry is machine-wide so the caller can skip ones that cannot be uninstalled safely.
    /// </summary>
    private static List<DesktopAppInfo> FindCopilotDesktopApps()
    {
        var results = new List<DesktopAppInfo>();

        // Machine-wide (HKLM) installs - safe to uninstall from the SYSTEM service context.
        ScanRegistryUninstallKey(RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", results, true);

        // Per-user (HKCU) installs - loaded profiles live under HKEY_USERS\<SID>.
        // Using HKEY_USERS directly is more robust than HKCU for a SYSTEM account.
        // These are kept as detection only (for verification) and skipped for removal,
        // because running an HKCU uninstaller as SYSTEM would target the wrong profile.
        try
        {
            foreach (var sid in Registry.Users.GetSubKeyNames())
            {
                // Keys not starting with S-1-5-21- are skipped, which excludes .DEFAULT and short
                // system SIDs such as S-1-5-18. The _Classes hive beside each user key is skipped
                // too.
                if (!sid.StartsWith("S-1-5-21-") || sid.EndsWith("_Classes"))
                {
                    continue;
                }

                // Only profiles currently loaded under HKEY_USERS appear here.
                ScanRegistryUninstallKey(RegistryHive.Users,
                    sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", results, false);
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("CopilotAppRemover: Error scanning per-user registry keys: {0}", ex.Message);
        }

        return results;
    }

    private static void ScanRegistryUninstallKey(RegistryHive hive, string path, List<DesktopAppInfo> results, bool isMachineWide)
    {
        ScanRegistryUninstallKeyForView(hive, path, RegistryView.Registry64, results, isMachineWide);

        // On 64-bit systems, also check Wow6432Node (32-bit apps on 64-bit systems)
        if (Environment.Is64BitOperatingSystem)
        {
            ScanRegistryUninstallKeyForView(hive, path, RegistryView.Registry32, results, isMachineWide);
        }
    }

    private static void ScanRegistryUninstallKeyForView(RegistryHive hive, string path, RegistryView view, List<DesktopAppInfo> results, bool isMachineWide)
    {
        try
        {
            // Each view needs its own base key. The using declarations close both keys on every
            // return path.
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(path);

            // A missing Uninstall key is normal and is not logged.
            if (key == null)
            {
                return;
            }

            foreach (var subKeyName in key.GetSubKeyNames())
            {
                try
                {
                    using var subKey = key.OpenSubKey(subKeyName);
                    if (subKey == null)
                    {
                        continue;
                    }

                    // The "as string" cast yields null for values that are not strings, so such
                    // entries are skipped like missing ones.
                    var displayName = subKey.GetValue("DisplayName") as string;
                    var uninstallString = subKey.GetValue("UninstallString") as string;

                    if (string.IsNullOrEmpty(displayName) || string.IsNullOrEmpty(uninstallString))
                    {
                        continue;
                    }

                    if (IsCopilotDesktopApp(displayName))
                    {
                        results.Add(new DesktopAppInfo
                        {
                            DisplayName = displayName,
                            UninstallString = uninstallString,
                            IsMachineWide = isMachineWide
                        });
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable subkey is logged and skipped, and the remaining subkeys are
                    // still scanned.
                    Internals.Log?.Debug("CopilotAppRemover: Error reading subkey {0}: {1}", subKeyName, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("CopilotAppRemover: Error opening registry key {0}\\{1}: {2}", hive, path, ex.Message);
        }
    }

    /// <summary>
    /// Executes the Desktop App's uninstall command.
    /// Some apps use MSI, some use EXE. Handles both.
    /// </summary>
    private static bool RemoveDesktopApp(string uninstallString, bool isMachineWide)
    {
        // Per-user (HKCU) app - cannot be safely uninstalled from the SYSTEM context.
        // Running an uninstaller as SYSTEM would target SYSTEM's profile, not the user's,
        // so just report the app as still present and let the verification retries handle it.
        if (!isMachineWide)
        {
            Internals.Log?.Debug("CopilotAppRemover: Skipping per-user desktop uninstall entry - not executed as SYSTEM for safety");
            return false;
        }

        try
        {
            // Validation runs on the rewritten command, so an msiexec entry is checked in its
            // msiexec.exe /uninstall form.
            var commandLine = CheckAndCorrectUninstallString(uninstallString);

            if (!IsTrustedUninstallCommand(commandLine))
            {
                Internals.Log?.Debug("CopilotAppRemover: Refusing to run untrusted uninstall command as SYSTEM: {0}", commandLine);
                return false;
            }

            Internals.Log?.Debug("CopilotAppRemover: Running uninstall command: {0}", commandLine);

            var exitCode = StartProcess(commandLine);

            // Only exit code 0 counts as success. A timeout or start failure arrives as -1, and
            // other codes, including msiexec's 3010 for reboot required, are failures.
            if (exitCode == 0)
            {
                Internals.Log?.Debug("CopilotAppRemover: Desktop app removal succeeded");
                return true;
            }

            Internals.Log?.Debug("CopilotAppRemover: Desktop app removal failed with exit code {0}", exitCode);
            return false;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("CopilotAppRemover: Exception removing desktop app: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Corrects MSI uninstall strings that are missing /uninstall flag.
    /// Some apps register msiexec.exe {GUID} without /uninstall, which shows
    /// "Select Uninstall Method" dialog instead of removing silently.
    /// </summary>
    private static string CheckAndCorrectUninstallString(string uninstallString)
    {
        // Check for msiexec without /uninstall flag
        if (uninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the first GUID-shaped token; braces or parentheses and hyphens are optional.
            // Example: MsiExec.exe /I{12345678-1234-1234-1234-1234567890AB} becomes msiexec.exe
            // /uninstall {12345678-1234-1234-1234-1234567890AB} /quiet.
            var match = Regex.Match(uninstallString, @"[{(]?[0-9A-F]{8}[-]?(?:[0-9A-F]{4}[-]?){3}[0-9A-F]{12}[)}]?", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var productGuid = match.Value;
                // All original arguments are dropped: only the matched code is kept, with /quiet
                // added.
                return $"msiexec.exe /uninstall {productGuid} /quiet";
            }
        }

        // Strings without msiexec, and msiexec strings without a GUID-shaped token, pass through
        // unchanged.
        return uninstallString;
    }

    /// <summary>
    /// Parses a command line into the executable path and the arguments, honouring a
    /// leading quoted executable path (common with registry uninstall strings).
    /// The arguments are left completely untouched so nothing is rewritten.
    /// </summary>
    private static void ParseCommand(string command, out string fileName, out string arguments)
    {
        if (command.StartsWith("\""))
        {
            var closingQuote = command.IndexOf('"', 1);
            if (closingQuote > 0)
            {
                fileName = command.Substring(1, closingQuote - 1);
                arguments = command.Length > closingQuote + 1
                    ? command.Substring(closingQuote + 1).TrimStart()
                    : string.Empty;
            }
            else
            {
                fileName = command;
                arguments = string.Empty;
            }

            return;
        }

        var firstSpace = File.Exists(command) ? -1 : command.IndexOf(' ');
        for (var space = firstSpace; space > 0; space = command.IndexOf(' ', space + 1))
        {
            if (File.Exists(command.Substring(0, space)))
            {
                firstSpace = space;
                break;
            }
        }

        if (firstSpace > 0)
        {
            fileName = command.Substring(0, firstSpace);
            arguments = command.Substring(firstSpace + 1);
        }
        else
        {
            fileName = command;
            arguments = string.Empty;
        }
    }

    /// <summary>
    /// Validates the uninstall command before it is executed under the SYSTEM service context.
    /// Allows msiexec.exe (GUID product codes) or an absolute existing executable located under
    /// a well-known trusted root. This blocks registry-poisoning from redirecting the SYSTEM
    /// service to an arbitrary binary or a resolvable User-profile path.
    /// </summary>
    private static bool IsTrustedUninstallCommand(string command)
    {
        try
        {
            ParseCommand(command, out var fileName, out var arguments);

            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            var executableFileName = Path.GetFileName(fileName);

            if (executableFileName.Equals("msiexec", StringComparison.OrdinalIgnoreCase)
                || executableFileName.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase))
            {
                var isSystemMsiexec = fileName.Equals(executableFileName, StringComparison.Ordinal)
                    || string.Equals(Path.GetFullPath(fileName), Path.Combine(Environment.SystemDirectory, "msiexec.exe"), StringComparison.OrdinalIgnoreCase);
                return isSystemMsiexec && Regex.IsMatch(arguments,
                    @"^/uninstall [{(]?[0-9A-F]{8}[-]?(?:[0-9A-F]{4}[-]?){3}[0-9A-F]{12}[)}]? /quiet$", RegexOptions.IgnoreCase);
            }

            // Relative names are rejected rather than resolved against the working directory or
            // PATH.
            if (!Path.IsPathRooted(fileName))
            {
                return false;
            }

            // GetFullPath collapses ".." segments, so C:\Windows\..\Users\x.exe is checked against
            // the roots as C:\Users\x.exe.
            var fullPath = Path.GetFullPath(fileName);
            if (!File.Exists(fullPath))
            {
                return false;
            }

            return IsUnderTrustedRoot(fullPath);
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("CopilotAppRemover: Error validating uninstall command '{0}': {1}", command, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Indicates whether the fully resolved path resides under a well-known trusted root folder.
    /// </summary>
    private static bool IsUnderTrustedRoot(string fullPath)
    {
        string[] trustedRoots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

        foreach (var root in trustedRoots)
        {
            // GetFolderPath returns an empty string for an unavailable folder, and that root is
            // skipped.
            if (string.IsNullOrEmpty(root))
            {
                continue;
            }

            // The appended separator stops C:\Windows from also matching C:\WindowsOld\x.exe.
            var normalizedRoot = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            if (fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static int StartProcess(string command)
    {
        ParseCommand(command, out var fileName, out var arguments);

        // With shell execution off, FileName is started directly without file associations, and
        // CreateNoWindow keeps any console hidden.
        var processStartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using (var process = Process.Start(processStartInfo))
            {
                if (process == null)
                {
                    return -1;
                }

                // Waits at most 90 s. The boolean result is ignored, and HasExited decides whether
                // the wait timed out.
                process.WaitForExit(TimeSpan.FromSeconds(90));

                if (!process.HasExited)
                {
                    // Never leave an uninstaller (running under SYSTEM) orphaned; terminate the
                    // whole process tree so it cannot keep holding a handle to the removed app.
                    Internals.Log?.Debug("CopilotAppRemover: Uninstall process timed out; terminating process tree");
                    try
                    {
                        process.Kill(true);
                    }
                    catch (Exception killEx)
                    {
                        Internals.Log?.Debug("CopilotAppRemover: Failed to terminate timed-out process: {0}", killEx.Message);
                    }
                    return -1;
                }

                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("CopilotAppRemover: Failed to start uninstall process: {0}", ex.Message);
            return -1;
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Checks if a Package Family Name matches a known Copilot package prefix.
    /// </summary>
    private static bool IsCopilotPackage(string familyName)
    {
        foreach (var prefix in CopilotFamilyNamePrefixes)
        {
            // Case-insensitive prefix match: an entry also covers any longer family name that
            // begins with it.
            if (familyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks if a Desktop App display name matches a known Copilot pattern.
    /// </summary>
    private static bool IsCopilotDesktopApp(string displayName)
    {
        foreach (var prefix in CopilotDesktopAppNamePrefixes)
        {
            // Case-insensitive prefix match: "Copilot" matches any name that begins with it, but
            // not a name such as "My Copilot".
            if (displayName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes a single Windows App package by FullName.
    /// </summary>
    private static bool RemovePackage(PackageManager packageManager, string packageFullName)
    {
        try
        {
            // RemoveForAllUsers removes the package for every user, not only the service account.
            var task = packageManager.RemovePackageAsync(
                packageFullName,
                RemovalOptions.RemoveForAllUsers).AsTask();
            // Blocks for up to 90 s per package. On timeout the deployment operation keeps
            // running; only this method stops waiting.
            task.Wait(TimeSpan.FromSeconds(90));
            if (!task.IsCompleted)
            {
                Internals.Log?.Debug("CopilotAppRemover: Timeout removing package {0} – the app may be in use or the system is under heavy load", packageFullName);
                return false;
            }

            // A completed task can still carry a failure: a non-empty ErrorText is treated as an
            // error.
            var result = task.Result;

            if (!string.IsNullOrEmpty(result.ErrorText))
            {
                Internals.Log?.Debug("CopilotAppRemover: Error removing {0} (Activity: {1}): {2}",
                    packageFullName, result.ActivityId, result.ErrorText);
                return false;
            }

            Internals.Log?.Debug("CopilotAppRemover: Successfully removed {0}", packageFullName);
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            Internals.Log?.Debug("CopilotAppRemover: Access denied removing {0}: {1}", packageFullName, ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("CopilotAppRemover: Exception removing {0}: {1}", packageFullName, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks if any Copilot Windows Apps (MSIX) or Desktop Apps still exist, either for all
    /// users or for any per-user session (e.g. app content sitting under another user's profile).
    /// Returns true if Copilot apps still found.
    /// </summary>
    private static bool HasRemainingCopilotApps()
    {
        try
        {
            // Every retry queries the system from scratch rather than reusing the removal results.
            // App packages (WinRT) exist on Windows only; elsewhere the runtime's finalizer would end the process.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("App packages exist on Windows only");
            var packageManager = new PackageManager();

            // 1) All-users packages
            foreach (var package in packageManager.FindPackages())
            {
                if (package.IsFramework)
                {
                    continue;
                }

                if (IsCopilotPackage(package.Id.FamilyName))
                {
                    // Returns on the first match and skips the remaining checks.
                    return true;
                }
            }

            // 2) Per-user packages: a Windows App installed/eligible in another user's profile
            //    is not guaranteed to show up in the all-users query above.
            try
            {
                var sessions = UserSessionEnumerator.GetLoggedOnUsers();
                foreach (var session in sessions)
                {
                    try
                    {
                        foreach (var package in packageManager.FindPackagesForUser(session.UserSid))
                        {
                            if (package.IsFramework)
                            {
                                continue;
                            }

                            if (IsCopilotPackage(package.Id.FamilyName))
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception userEx)
                    {
                        // A per-user scan error counts as no match for that user.
                        Internals.Log?.Debug("CopilotAppRemover: Verification - error scanning user {0}: {1}",
                            session.UserSid, userEx.Message);
                    }
                }
            }
            catch (Exception enumEx)
            {
                Internals.Log?.Debug("CopilotAppRemover: Verification - error enumerating users: {0}", enumEx.Message);
            }

            // 3) Desktop apps registered under HKLM or any loaded per-user profile
            if (FindCopilotDesktopApps().Count > 0)
            {
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("CopilotAppRemover: Verification failed: {0}", ex.Message);
            // An unexpected error reports apps as remaining, so the loop keeps retrying and
            // RemoveAllCopilotApps ends with false.
            return true;
        }
    }

    /// <summary>
    /// Represents a registered Desktop (Win32) Copilot app.
    /// </summary>
    private class DesktopAppInfo
    {
        public string DisplayName { get; set; } = string.Empty;
        public string UninstallString { get; set; } = string.Empty;

        /// <summary>
        /// True when the uninstall entry lives in HKLM (machine-wide install), which is safe
        /// to execute from the SYSTEM service context. False for per-user HKCU entries, which
        /// must not be executed as SYSTEM.
        /// </summary>
        public bool IsMachineWide { get; set; }
    }

    #endregion
}
