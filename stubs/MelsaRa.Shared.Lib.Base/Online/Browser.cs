// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Online.Browser: opens an address in the user's
// default browser.
using System.Diagnostics;

namespace MelsaRa.Shared.Lib.Base.Online;

public static class Browser
{
    public static void OpenURI(string uri)
    {
        using var process = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }
}
