using MelsaRa.Shared.Lib.Base.Logging;
using Windows.Management.Deployment;

namespace MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Logic;

/// <summary>
/// One installed Windows App package (MSIX/Store).
/// </summary>
public sealed record AppPackage(string FamilyName, string FullName);

/// <summary>
/// The Windows App packages installed on this system.
/// </summary>
public class AppPackageList
{
    /// <summary>
    /// Tells whether the process runs elevated; an administrator reads the packages of all users,
    /// anyone else only their own.
    /// </summary>
    public static Func<bool>? IsAdministratorCallback { get; set; }

    public IReadOnlyList<AppPackage> Packages { get; }

    public AppPackageList(IEnumerable<AppPackage> packages)
    {
        Packages = packages.ToList();
    }

    /// <summary>
    /// Reads the installed packages (framework packages left out). Returns an empty list when the
    /// package manager cannot be used.
    /// </summary>
    public static AppPackageList ReadInstalled()
    {
        var packages = new List<AppPackage>();
        try
        {
            var packageManager = new PackageManager();
            var found = IsAdministratorCallback?.Invoke() == true
                ? packageManager.FindPackages()
                : packageManager.FindPackagesForUser(string.Empty);

            foreach (var package in found)
            {
                if (package.IsFramework)
                    continue;
                packages.Add(new AppPackage(package.Id.FamilyName, package.Id.FullName));
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("AppPackageList: Cannot read installed packages: {0}", ex.Message);
        }

        return new AppPackageList(packages);
    }
}
