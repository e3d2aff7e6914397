// Stand-in for the maker's MSI installer (MelsaRa.Shared.Lib.Install.MsiInstaller, MsiInstallResult): runs msiexec.
using System.Diagnostics;

namespace MelsaRa.Shared.Lib.Install;

public class MsiInstallResult
{
    public bool Success { get; init; }
    public int ExitCode { get; init; }
    public string? LogPath { get; init; }
    public bool RebootRequired { get; init; }
}

public class MsiInstaller
{
    private const int ErrorSuccess = 0;
    private const int ErrorSuccessRebootInitiated = 1641;
    private const int ErrorSuccessRebootRequired = 3010;

    /// <summary>
    /// Installs the package with msiexec (basic UI, no restart) and a verbose log; cancelling ends msiexec.
    /// </summary>
    public async Task<MsiInstallResult> InstallAsync(string msiPath, string logPath, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(MelsaRa.Shared.Lib.UI.Properties.Resources.Install_Stage_Starting);

        var startInfo = new ProcessStartInfo("msiexec.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("/i");
        startInfo.ArgumentList.Add(msiPath);
        startInfo.ArgumentList.Add("/qb");
        startInfo.ArgumentList.Add("/norestart");
        startInfo.ArgumentList.Add("/l*v");
        startInfo.ArgumentList.Add(logPath);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("msiexec could not be started");
        progress?.Report(MelsaRa.Shared.Lib.UI.Properties.Resources.Install_Stage_Installing);

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            throw;
        }

        int exitCode = process.ExitCode;
        progress?.Report(MelsaRa.Shared.Lib.UI.Properties.Resources.Install_Stage_Finished);

        return new MsiInstallResult
        {
            ExitCode = exitCode,
            Success = exitCode is ErrorSuccess or ErrorSuccessRebootRequired or ErrorSuccessRebootInitiated,
            RebootRequired = exitCode is ErrorSuccessRebootRequired or ErrorSuccessRebootInitiated,
            LogPath = System.IO.File.Exists(logPath) ? logPath : null
        };
    }
}
