// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Security.UserRole: whether the process runs with
// administrator rights (elevated on Windows, root elsewhere).
namespace MelsaRa.Shared.Lib.Base.Security;

public static class UserRole
{
    public static bool IsAdministrator => Environment.IsPrivilegedProcess;
}
