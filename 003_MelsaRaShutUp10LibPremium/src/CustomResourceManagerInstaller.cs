using MelsaRa.Shared.Lib.Base.Localization;
using System.Runtime.CompilerServices;

namespace MelsaRa.ShutUp10.Lib.Premium;

/// <summary>
/// Installs the custom resource manager for this assembly when the module is loaded.
/// </summary>
internal static class CustomResourceManagerInstaller
{
    /// <summary>
    /// Runs before any code in this assembly is used, so resource lookups go through the custom
    /// manager from the start.
    /// </summary>
    [ModuleInitializer]
    internal static void Install()
    {
        CustomResourceManager.Install(typeof(CustomResourceManagerInstaller).Assembly);
    }
}
