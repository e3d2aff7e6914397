using MelsaRa.Shared.Lib.Base.Logging;
using Windows.Management.Deployment;

namespace MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Logic;

/// <summary>
/// Finds and removes the Copilot Windows Apps.
/// </summary>
public class AppBuster
{
    /// <summary>
    /// Family name prefixes of the Copilot Windows Apps (the same the service removes).
    /// </summary>
    private static readonly string[] CopilotFamilyNamePrefixes =
    {
        "Microsoft.Windows.Ai.Copilot",
        "Microsoft.Copilot",
        "Microsoft.MicrosoftOfficeHub_8wekyb3d8bbwe"
    };

    /// <summary>
    /// Opens the page of the app-removal tool this part is based on.
    /// </summary>
    public static Action? OpenPoweredByLinkCallback { get; set; }

    private readonly AppPackageList _packages;

    public AppBuster() : this(AppPackageList.ReadInstalled())
    {
    }

    public AppBuster(AppPackageList packages)
    {
        _packages = packages;
    }

    /// <summary>
    /// The installed Copilot packages.
    /// </summary>
    public List<AppPackage> CopilotApps => _packages.Packages.Where(p => IsCopilotPackage(p.FamilyName)).ToList();

    public bool IsCopilotAppInstalled => CopilotApps.Count > 0;

    /// <summary>
    /// Removes the Copilot packages in this process (for all users when elevated, else for the
    /// current user). Returns false when any removal failed.
    /// </summary>
    public bool RemoveCopilotApps()
    {
        bool success = true;
        try
        {
            var packageManager = new PackageManager();
            var options = AppPackageList.IsAdministratorCallback?.Invoke() == true ? RemovalOptions.RemoveForAllUsers : RemovalOptions.None;
            foreach (var package in CopilotApps)
            {
                try
                {
                    Internals.Log?.Debug("AppBuster: Removing package {0}", package.FullName);
                    var result = packageManager.RemovePackageAsync(package.FullName, options).AsTask().GetAwaiter().GetResult();
                    if (result.ExtendedErrorCode != null)
                    {
                        Internals.Log?.Debug("AppBuster: Removing {0} failed: {1}", package.FullName, result.ErrorText);
                        success = false;
                    }
                }
                catch (Exception ex)
                {
                    Internals.Log?.Debug("AppBuster: Removing {0} failed: {1}", package.FullName, ex.Message);
                    success = false;
                }
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("AppBuster: Package manager not available: {0}", ex.Message);
            success = false;
        }

        return success;
    }

    private static bool IsCopilotPackage(string familyName)
    {
        return CopilotFamilyNamePrefixes.Any(prefix => familyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}
