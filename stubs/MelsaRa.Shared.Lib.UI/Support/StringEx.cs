// Stand-in for the maker's string helpers (StringEx.IsMatch: wildcard match).
using System.Text.RegularExpressions;

namespace MelsaRa.Shared.Lib.UI.Support;

public static class StringEx
{
    /// <summary>
    /// Matches text against a wildcard pattern ('*' any run, '?' one character), ignoring case.
    /// </summary>
    public static bool IsMatch(string text, string wildcard)
    {
        if (text == null || wildcard == null)
            return false;

        string pattern = "^" + Regex.Escape(wildcard).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
