// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Config.Product: the running product's version,
// read from the entry assembly.
using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Config;

public static class Product
{
    private static Version Version => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>Full version, e.g. "2.1.1015.0".</summary>
    public static string VersionString => Version.ToString();

    /// <summary>Version without its revision, e.g. "2.1.1015".</summary>
    public static string VersionWithoutRevision => Version.ToString(3);
}
