// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Localization.CustomResourceManager: lets an
// assembly's generated Properties.Resources class look its strings up through a manager that falls back to the
// resource name when a string is missing, so no text shows up empty.
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization;

public class CustomResourceManager : ResourceManager
{
    private CustomResourceManager(string baseName, Assembly assembly)
        : base(baseName, assembly)
    {
    }

    /// <summary>Installs the manager in assembly's {AssemblyName}.Properties.Resources class, if it has one.</summary>
    public static void Install(Assembly assembly)
    {
        string baseName = assembly.GetName().Name + ".Properties.Resources";
        FieldInfo? field = assembly.GetType(baseName)?.GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic);
        field?.SetValue(null, new CustomResourceManager(baseName, assembly));
    }

    public override string? GetString(string name, CultureInfo? culture) => base.GetString(name, culture) ?? name;
}
