using MelsaRa.ShutUp10.Lib.Engine;
using MelsaRa.ShutUp10.RecallTerminator.Lib.Native;
using MelsaRa.ShutUp10.Service.Lib.Messaging;
using MelsaRa.Shared.Lib.Base.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace MelsaRa.ShutUp10.Service.Logic
{
    /// <summary>
    /// Handles erasing of user-specific folders (CoreAI Platform / Recall) with SafeErase support.
    /// </summary>
    internal static class UserFolderEraser
    {
        // CoreAI Platform folder name constant — Windows Recall's storage folder under %LOCALAPPDATA%.
        private const string CoreAIPlatformFolderName = "CoreAIPlatform.00";

        // Reparse point / junction detection.
        //
        // SECURITY: both the detection and erase paths build a recursive file list. A reparse point (directory
        // junction or symbolic link) named exactly like the Recall folder planted inside a user's profile could make
        // the erase path recurse into and target a path OUTSIDE the user's profile -- a classic privileged
        // junction/symlink attack. Reparse points are therefore never followed.
        private static bool IsReparsePoint(string path)
        {
            try
            {
                // One flag test covers both directory junctions and symbolic links, since both
                // carry the ReparsePoint attribute.
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("UserFolderEraser: Could not read attributes of '{0}', treating as reparse point: {1}", path, e.Message);
                // Fails closed. Every caller skips or refuses a path whose attributes cannot be
                // read.
                return true; // unreadable / inaccessible => refuse to follow it
            }
        }

        /// <summary>
        /// Detects Windows Recall folders for a specific user.
        /// </summary>
        /// <param name="userSid">SID of the user</param>
        /// <returns>Detection result JSON or null on failure</returns>
        public static string? DetectRecallFolders(string userSid)
        {
            // The SID is only used as a ProfileList subkey name. An empty SID is rejected before
            // any registry access.
            if (string.IsNullOrEmpty(userSid))
            {
                Internals.Log?.Debug("UserFolderEraser: DetectRecallFolders - No user SID provided");
                return null;
            }

            var userProfilePath = GetUserProfilePath(userSid);
            if (string.IsNullOrEmpty(userProfilePath))
            {
                Internals.Log?.Debug("UserFolderEraser: DetectRecallFolders - Could not resolve profile path for SID {0}", userSid);
                return null;
            }

            var recallFolderPath = Path.Combine(userProfilePath, "AppData", "Local", CoreAIPlatformFolderName);
            var detectedFiles = new List<string>();
            var detectedFolders = new List<string>();
            long totalSize = 0;

            // When the folder is absent, the result is still valid JSON with empty lists and
            // TotalSize 0. Null is kept for a bad SID, an unresolved profile, or a reparse-point
            // root.
            if (Directory.Exists(recallFolderPath))
            {
                // Refuse to scan a reparse point at the Recall-folder location; a malicious junction could point
                // this "userProfilePath\AppData\Local\CoreAIPlatform.00" at an entirely different tree.
                if (IsReparsePoint(recallFolderPath))
                {
                    Internals.Log?.Debug("UserFolderEraser: DetectRecallFolders - '{0}' is a reparse point (junction/symlink); refusing to scan", recallFolderPath);
                    return null;
                }

                // Nested reparse points are skipped inside the scan, so counts and size cover only
                // the real tree.
                ScanFilesAndFolders(recallFolderPath, detectedFiles, detectedFolders);
                
                // Calculate total size
                foreach (var file in detectedFiles)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        // A file can vanish between the scan and this check. Such files add
                        // nothing to the total.
                        if (fileInfo.Exists)
                        {
                            totalSize += fileInfo.Length;
                        }
                    }
                    catch
                    {
                        // Ignore size calculation errors
                    }
                }
            }

            Internals.Log?.Debug("UserFolderEraser: DetectRecallFolders - Found {0} files, {1} folders, {2} bytes", 
                detectedFiles.Count, detectedFolders.Count, totalSize);

            var result = new RecallFolderDetectionResult
            {
                Files = detectedFiles,
                Folders = detectedFolders,
                TotalSize = totalSize
            };

            return JsonSerializer.Serialize(result);
        }

        /// <summary>
        /// Erases Windows Recall folders for a specific user.
        /// </summary>
        /// <param name="userSid">SID of the user</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool EraseUserFolders(string userSid)
        {
            if (string.IsNullOrEmpty(userSid))
            {
                Internals.Log?.Debug("UserFolderEraser: No user SID provided, cannot resolve user folder");
                return false;
            }

            var userProfilePath = GetUserProfilePath(userSid);
            if (string.IsNullOrEmpty(userProfilePath))
            {
                Internals.Log?.Debug("UserFolderEraser: Could not resolve profile path for SID {0}", userSid);
                return false;
            }

            // Construct CoreAI Platform folder path from the user's profile path
            var userRecallFolderPath = Path.Combine(userProfilePath, "AppData", "Local", CoreAIPlatformFolderName);
            // A missing folder counts as success, so repeated erase requests stay harmless.
            if (!Directory.Exists(userRecallFolderPath))
            {
                Internals.Log?.Debug("UserFolderEraser: Folder does not exist: {0}", userRecallFolderPath);
                return true; // Not an error - folder already doesn't exist
            }

            // SECURITY: refuse to erase when the Recall folder or any folder leading to it is a reparse point.
            var userAppDataPath = Path.Combine(userProfilePath, "AppData");
            if (IsReparsePoint(userAppDataPath) || IsReparsePoint(Path.Combine(userAppDataPath, "Local")) || IsReparsePoint(userRecallFolderPath))
            {
                Internals.Log?.Debug("UserFolderEraser: '{0}' or a parent folder is a reparse point (junction/symlink); refusing to erase", userRecallFolderPath);
                return false;
            }

            Internals.Log?.Debug("UserFolderEraser: Attempting to delete folder: {0}", userRecallFolderPath);

            try
            {
                var userRecallFolder = new DirectoryInfo(userRecallFolderPath);

                // Take ownership and grant full control to LocalSystem first
                TakeOwnershipRecursive(userRecallFolder);

                // Use SafeErase engine for multi-pass secure deletion
                if (TrySafeErase(userRecallFolderPath))
                {
                    Internals.Log?.Debug("UserFolderEraser: SafeErase successfully deleted folder: {0}", userRecallFolderPath);
                    return true;
                }

                Internals.Log?.Debug("UserFolderEraser: SafeErase failed, falling back to Directory.Delete for: {0}", userRecallFolderPath);

                // Fallback to standard deletion
                Directory.Delete(userRecallFolderPath, true);

                Internals.Log?.Debug("UserFolderEraser: Successfully deleted folder via fallback: {0}", userRecallFolderPath);
                return true;
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("UserFolderEraser: Failed to delete folder {0}: {1}", userRecallFolderPath, e.Message);
                Internals.Log?.Debug("UserFolderEraser: Full exception: {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Tries to erase a folder using the SafeErase engine (multi-pass secure deletion).
        /// </summary>
        private static bool TrySafeErase(string rootPath)
        {
            try
            {
                // Build list of files and folders for SafeErase
                var files = new List<string>();
                var folders = new List<string>();
                
                // The tree is scanned again rather than reusing detection output, so the list
                // matches the contents after the ownership change.
                ScanFilesAndFolders(rootPath, files, folders);
                
                // Build SafeErase run list
                var runList = BuildRunList(files, folders);
                
                // The scan always adds an existing root to folders, so the run list is empty only
                // if the root disappeared first.
                if (string.IsNullOrEmpty(runList))
                {
                    return false;
                }

                // Execute SafeErase with Gutmann 35-pass method
                var success = NativeMethods.RunList(
                    runList,
                    NativeMethods.ESafeEraseMethode.Gutmann35,
                    false,
                    SafeEraseCallback,
                    true
                );

                // Verify the folder is gone
                return success && !Directory.Exists(rootPath);
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("UserFolderEraser: SafeErase threw exception: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Recursively scans files and folders for SafeErase. Does not follow reparse points (junctions/symlinks).
        /// </summary>
        private static void ScanFilesAndFolders(string directory, List<string> files, List<string> folders)
        {
            if (!Directory.Exists(directory))
                return;

            // The directory is listed before its children. BuildRunList reorders everything by
            // path length anyway.
            folders.Add(directory);

            try
            {
                files.AddRange(Directory.GetFiles(directory).Where(f => !IsReparsePoint(f)));
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("UserFolderEraser: Cannot list files in {0}: {1}", directory, e.Message);
            }

            string[]? subdirs;
            try
            {
                subdirs = Directory.GetDirectories(directory);
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("UserFolderEraser: Cannot list subfolders of {0}: {1}", directory, e.Message);
                // Files already collected for this directory stay in the list; only its subfolders
                // are lost.
                return;
            }

            foreach (var subDirectory in subdirs)
            {
                // Don't descend through a reparse point (junction/symlink) -- it would escape/loop.
                if (IsReparsePoint(subDirectory))
                {
                    Internals.Log?.Debug("UserFolderEraser: Skipping reparse point during scan: {0}", subDirectory);
                    continue;
                }
                ScanFilesAndFolders(subDirectory, files, folders);
            }
        }

        /// <summary>
        /// Builds a SafeErase run list string.
        /// Lines must start with ^ wildcard character.
        /// Trailing \ denotes folder paths.
        /// </summary>
        private static string BuildRunList(List<string> files, List<string> folders)
        {
            // Every entry ends with '|', including the last one. For example, file C:\x\a.db and
            // folder C:\x give "^C:\x\a.db|^C:\x\|".
            var runList = string.Empty;
            
            // Add files (deepest first)
            foreach (var file in files.OrderByDescending(p => p.Length))
            {
                runList += $"^{file}|";
            }
            
            // Add folders (deepest first, ensuring trailing \)
            foreach (var folder in folders.OrderByDescending(p => p.Length))
            {
                // Folders are marked by a trailing backslash, which is added only when it is
                // missing so it never doubles.
                if (folder.EndsWith("\\"))
                {
                    runList += $"^{folder}|";
                }
                else
                {
                    runList += $"^{folder}\\|";
                }
            }
            
            return runList;
        }

        /// <summary>
        /// SafeErase progress callback. Returns 1 to continue.
        /// </summary>
        private static int SafeEraseCallback(nint param)
        {
            // Continue on all progress callbacks.
            return 1;
        }

        /// <summary>
        /// Gets the user's profile path from the registry using the user's SID.
        /// </summary>
        private static string? GetUserProfilePath(string userSid)
        {
            try
            {
                var keyPath = $@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{userSid}";
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (key != null)
                    {
                        var profilePath = key.GetValue("ProfileImagePath") as string;
                        // A ProfileList entry whose directory no longer exists resolves to null,
                        // the same as a missing entry.
                        if (!string.IsNullOrEmpty(profilePath) && Directory.Exists(profilePath))
                        {
                            return profilePath;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("UserFolderEraser: Error reading profile path from registry: {0}", e.Message);
            }

            return null;
        }

        /// <summary>
        /// Takes ownership and grants LocalSystem full control recursively, similar to:
        ///   takeown /F %target% /R /A /D Y
        ///   icacls %target% /grant:r "NT AUTHORITY\SYSTEM":(F) /T /C /L /Q
        /// </summary>
        private static void TakeOwnershipRecursive(DirectoryInfo dirInfo)
        {
            var localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            
            try
            {
                // Take ownership of the directory
                var security = dirInfo.GetAccessControl();
                // The owner is changed and saved on its own first. As owner, LocalSystem can then
                // rewrite the DACL even if the existing entries deny it access.
                security.SetOwner(localSystemSid);
                dirInfo.SetAccessControl(security);

                // Grant full control to SYSTEM
                security = dirInfo.GetAccessControl();
                // The inherit flags cover items created later. Existing children get their own
                // rules through the recursion and file loop below.
                security.AddAccessRule(new FileSystemAccessRule(
                    localSystemSid,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                ));
                dirInfo.SetAccessControl(security);
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("UserFolderEraser: Could not take ownership of directory {0}: {1}", dirInfo.FullName, e.Message);
            }

            // Recursively handle subdirectories
            try
            {
                // Subfolders, then files, are each handled in separate try blocks. One failing
                // level or item is logged and the rest still proceed.
                foreach (var subDir in dirInfo.GetDirectories())
                {
                    // Don't recurse through reparse points (junctions/symlinks): taking ownership of a file reachable
                    // through an attacker junction could modify files outside the user's profile (e.g. system files).
                    if ((subDir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        Internals.Log?.Debug("UserFolderEraser: Skipping reparse point during take-ownership: {0}", subDir.FullName);
                        continue;
                    }
                    TakeOwnershipRecursive(subDir);
                }
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("UserFolderEraser: Error enumerating subdirectories of {0}: {1}", dirInfo.FullName, e.Message);
            }

            // Handle files in current directory
            try
            {
                foreach (var file in dirInfo.GetFiles())
                {
                    if ((file.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        Internals.Log?.Debug("UserFolderEraser: Skipping reparse point during take-ownership: {0}", file.FullName);
                        continue;
                    }
                    try
                    {
                        var security = file.GetAccessControl();
                        security.SetOwner(localSystemSid);
                        file.SetAccessControl(security);

                        security = file.GetAccessControl();
                        security.AddAccessRule(new FileSystemAccessRule(
                            localSystemSid,
                            FileSystemRights.FullControl,
                            AccessControlType.Allow
                        ));
                        file.SetAccessControl(security);
                    }
                    catch (Exception e)
                    {
                        Internals.Log?.Debug("UserFolderEraser: Could not take ownership of file {0}: {1}", file.FullName, e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Internals.Log?.Debug("UserFolderEraser: Error enumerating files in {0}: {1}", dirInfo.FullName, e.Message);
            }
        }
    }
}
