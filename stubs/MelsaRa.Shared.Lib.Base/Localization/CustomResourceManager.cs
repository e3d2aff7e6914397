// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Localization.CustomResourceManager: registers an
// assembly whose generated Properties.Resources class then looks its strings up in the language chosen with
// UICulture.SetCurrentCulture, on every thread.
using System.Globalization;
using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Localization;

public static class CustomResourceManager
{
    private static readonly List<Assembly> _assemblies = new();

    public static void Install(Assembly assembly)
    {
        lock (_assemblies)
        {
            _assemblies.Add(assembly);
            Apply(assembly, CultureInfo.DefaultThreadCurrentUICulture);
        }
    }

    internal static void SetCulture(CultureInfo culture)
    {
        lock (_assemblies)
        {
            foreach (Assembly assembly in _assemblies)
            {
                Apply(assembly, culture);
            }
        }
    }

    private static void Apply(Assembly assembly, CultureInfo? culture)
    {
        Type? resources = assembly.GetType(assembly.GetName().Name + ".Properties.Resources");
        resources?.GetProperty("Culture", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(null, culture);
    }
}
