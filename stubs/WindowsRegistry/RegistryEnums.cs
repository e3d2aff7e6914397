// Stand-in for the Windows registry's enumerations (Microsoft.Win32.Registry assembly) on non-Windows builds.
// The values are those of the Windows API.
namespace Microsoft.Win32;

public enum RegistryValueKind
{
    String = 1,
    DWord = 4,
}

public enum RegistryHive
{
    CurrentUser = unchecked((int)0x80000001),
    LocalMachine = unchecked((int)0x80000002),
    Users = unchecked((int)0x80000003),
}

public enum RegistryView
{
    Default = 0,
    Registry64 = 0x100,
    Registry32 = 0x200,
}
