// Stand-in for the maker's installer starter (MelsaRa.Shared.Lib.Install.Install).
using System.Diagnostics;

namespace MelsaRa.Shared.Lib.Install;

public static class Install
{
    /// <summary>
    /// Starts a downloaded setup program; false when it cannot be started.
    /// </summary>
    public static bool StartInstallation(string file, string? arguments)
    {
        try
        {
            return Process.Start(new ProcessStartInfo(file, arguments ?? string.Empty) { UseShellExecute = true }) != null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
