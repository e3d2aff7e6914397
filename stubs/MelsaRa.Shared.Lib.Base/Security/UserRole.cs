// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Security.UserRole: whether the process runs with
// administrator rights (elevated on Windows, root elsewhere).
using System.Security.Principal;

namespace MelsaRa.Shared.Lib.Base.Security;

public static class UserRole
{
    public static bool IsAdministrator
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return Environment.IsPrivilegedProcess;
            }

            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
