// Stand-in for the maker's lookup of the installed upgrade (MelsaRa.Shared.Lib.Install.PremiumInstallLocation).
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Install;

public static class PremiumInstallLocation
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Looks through the installed programs for an install folder holding a program of the running program's file name,
    /// other than the running one; null when there is none.
    /// </summary>
    public static string? DetectInstalledExePath()
    {
        string? current = Environment.ProcessPath;
        string exeName = System.IO.Path.GetFileName(current ?? string.Empty);
        if (string.IsNullOrEmpty(exeName))
            return null;

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = baseKey.OpenSubKey(UninstallKey);
            if (uninstall == null)
                continue;

            foreach (string name in uninstall.GetSubKeyNames())
            {
                using var entry = uninstall.OpenSubKey(name);
                if (entry?.GetValue("InstallLocation") is not string location || string.IsNullOrEmpty(location))
                    continue;

                string candidate = System.IO.Path.Combine(location, exeName);
                if (System.IO.File.Exists(candidate) && !string.Equals(System.IO.Path.GetFullPath(candidate), current, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
        }

        return null;
    }
}
