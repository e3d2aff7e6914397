// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.SystemInfo.SystemInfo: facts about the running
// operating system, read on each access from the Windows registry's CurrentVersion key, or from the runtime where
// that key is absent.
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.SystemInfo;

public static class SystemInfo
{
    /// <summary>Windows 10 and 11 feature releases; each value is the release's build number.</summary>
    public enum WindowsVersion
    {
        Windows10_1507 = 10240,
        Windows11_21H2 = 22000,
        Windows11_24H2 = 26100,
    }

    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>Build and update revision, e.g. "19045.4291"; the runtime's OS version where Windows' key is absent.</summary>
    public static string OSBuildText
    {
        get
        {
            string? build = Read("CurrentBuild");
            if (build != null)
            {
                return Read("UBR") is string ubr ? build + "." + ubr : build;
            }

            Version v = Environment.OSVersion.Version;
            return OperatingSystem.IsWindows() ? v.Build + "." + Math.Max(v.Revision, 0) : v.ToString();
        }
    }

    /// <summary>Edition name, e.g. "Windows 11 Pro".</summary>
    public static string ProductName
    {
        get
        {
            string? name = Read("ProductName");
            if (name == null)
            {
                return RuntimeInformation.OSDescription;
            }

            // Windows 11 still stores "Windows 10" in ProductName; its builds start at 22000.
            return BuildNumber >= (int)WindowsVersion.Windows11_21H2 && name.StartsWith("Windows 10", StringComparison.Ordinal)
                ? "Windows 11" + name.Substring("Windows 10".Length)
                : name;
        }
    }

    /// <summary>Feature release, e.g. "22H2".</summary>
    public static string ReleaseId => Read("DisplayVersion") ?? Read("ReleaseId") ?? Environment.OSVersion.Version.ToString();

    /// <summary>Development code name of the running feature release, empty when unknown.</summary>
    public static string Codename => BuildNumber switch
    {
        10240 => "Threshold 1",
        10586 => "Threshold 2",
        14393 => "Redstone 1",
        15063 => "Redstone 2",
        16299 => "Redstone 3",
        17134 => "Redstone 4",
        17763 => "Redstone 5",
        18362 => "19H1",
        18363 => "19H2",
        >= 19041 and <= 19045 => "Vibranium",
        22000 => "Cobalt",
        22621 or 22631 => "Nickel",
        26100 or 26200 => "Germanium",
        _ => string.Empty,
    };

    /// <summary>E.g. "64-bit operating system, x64-based processor".</summary>
    public static string SystemTypeText =>
        (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") + " operating system, "
        + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() + "-based processor";

    private static int BuildNumber =>
        int.TryParse(Read("CurrentBuild"), out int build) ? build : (OperatingSystem.IsWindows() ? Environment.OSVersion.Version.Build : 0);

    private static string? Read(string name)
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine?.OpenSubKey(CurrentVersionKey);
            return key?.GetValue(name) is object value ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;
        }
        catch (Exception)
        {
            // No registry here: the runtime's figures are used instead.
            return null;
        }
    }
}
