// Stand-in for the maker's unelevated starter (MelsaRa.Shared.Lib.Install.UnelevatedProcessLauncher).
using System.Diagnostics;

namespace MelsaRa.Shared.Lib.Install;

public static class UnelevatedProcessLauncher
{
    /// <summary>
    /// Starts a program as the desktop user: the shell (explorer) starts it, so it does not inherit this process's elevation.
    /// Callers pass no arguments, which could not pass through the shell.
    /// </summary>
    public static void LaunchAsDesktopUser(string exe, string args)
    {
        string explorer = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        Process.Start(new ProcessStartInfo(explorer) { ArgumentList = { exe }, UseShellExecute = false });
    }
}
