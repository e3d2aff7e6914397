// Stand-in for Microsoft.Win32.Registry on non-Windows builds: the root keys of the registry stand-in, whose
// keys and values are kept in the file named by REGISTRY_STANDIN_FILE (see RegistryStore).
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

    // HKEY_CURRENT_USER is a tree of its own, apart from the trees under HKEY_USERS.
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

    public static readonly RegistryKey Users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
}
