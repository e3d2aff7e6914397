using System.Security.Principal;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Service.Lib.Security;

/// <summary>
/// Resolves an account name to its SID.
/// </summary>
public static class AccountSidResolver
{
    /// <summary>
    /// A name without a domain is tried as a local account of machineName first, then as given.
    /// Null when the account cannot be resolved (or the system has no Windows accounts).
    /// </summary>
    public static SecurityIdentifier? Resolve(string userName, string machineName)
    {
        if (string.IsNullOrWhiteSpace(userName) || !OperatingSystem.IsWindows())
            return null;

        var candidates = new List<NTAccount>();
        if (!userName.Contains('\\') && !string.IsNullOrEmpty(machineName))
            candidates.Add(new NTAccount(machineName, userName));
        candidates.Add(new NTAccount(userName));

        foreach (var account in candidates)
        {
            try
            {
                return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
            }
            catch (Exception ex) when (ex is IdentityNotMappedException or SystemException)
            {
                Internals.Log?.Debug("AccountSidResolver: {0} not resolved: {1}", account.Value, ex.Message);
            }
        }
        return null;
    }
}
