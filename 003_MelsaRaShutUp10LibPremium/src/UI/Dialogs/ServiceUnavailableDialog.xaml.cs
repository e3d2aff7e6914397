/*
 * Shows a window explaining that the background service cannot be reached, and lets the user
 * install or start it through elevated sc.exe commands. The constructor checks whether the service
 * is registered and whether its executable sits in the startup folder, and those two results pick
 * which message and button appear. A one-second timer closes the window with a false result as
 * soon as the service becomes available by other means. After a button-driven install or start
 * succeeds, the window locks itself so the user can leave it only through the restart button,
 * which returns true.
 */
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs;

using Config = MelsaRa.ShutUp10.Service.Lib.Config;

/// <summary>
/// Displayed when the service is not running. Offers elevated setup (install the service
/// with auto-start, or start it) and waits for the service to become available.
/// </summary>
public partial class ServiceUnavailableDialog : Window
{
    /// <summary>
    /// After an elevated command, the pipe is checked up to 10 times with 500 ms pauses, so about 5
    /// seconds pass before the dialog reports that the service did not respond.
    /// </summary>
    private const int ServiceStartRetryCount = 10;
    private const int ServiceStartRetryDelayMs = 500;

    /// <summary>
    /// The window style index and the system-menu bit, used to strip the caption's menu and close
    /// button.
    /// </summary>
    private const int GWL_STYLE = -16;
    private const int WS_SYSMENU = 0x80000;

    private readonly bool _isServiceInstalled;
    private readonly bool _serviceExeExists;
    private readonly string _serviceExePath;
    /// <summary>
    /// Set once a button-driven install or start is confirmed. It stops the watcher from acting and
    /// makes OnClosing cancel every close.
    /// </summary>
    private bool _serviceStartedSuccessfully;
    private System.Windows.Threading.DispatcherTimer? _serviceAvailabilityTimer;
    private const int ServiceAvailabilityPollMs = 1000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public ServiceUnavailableDialog()
    {
        InitializeComponent();
        WindowEx.CenterWindow(this);

        // Both checks run before ConfigureDialogState because that method branches on their
        // results.
        _isServiceInstalled = IsServiceInstalled();
        _serviceExePath = FindServiceExe();
        _serviceExeExists = _serviceExePath != null;

        ConfigureDialogState();
        StartServiceAvailabilityWatcher();
    }

    private void StartServiceAvailabilityWatcher()
    {
        _serviceAvailabilityTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(ServiceAvailabilityPollMs)
        };
        _serviceAvailabilityTimer.Tick += ServiceAvailabilityTimer_Tick;
        _serviceAvailabilityTimer.Start();
    }

    /// <summary>
    /// Runs on the UI thread each second. When a refresh reports the service as available, polling
    /// stops and, if the window is shown, setting DialogResult closes it with false.
    /// </summary>
    private async void ServiceAvailabilityTimer_Tick(object sender, EventArgs e)
    {
        // After a successful start the dialog must stay open for the restart choice, so the
        // watcher does nothing.
        if (_serviceStartedSuccessfully) return;

        if (await GlobalServiceManager.RefreshServiceAvailabilityAsync())
        {
            _serviceAvailabilityTimer?.Stop();
            if (IsLoaded && IsVisible)
            {
                DialogResult = false;
            }
        }
    }

    /// <summary>
    /// There are three cases. If the service is not registered and the executable exists, the
    /// dialog offers install. If it is not registered and there is no executable, it shows text
    /// only, with no action. If it is registered, it shows the start button whatever the executable
    /// check found.
    /// </summary>
    private void ConfigureDialogState()
    {
        if (!_isServiceInstalled && _serviceExeExists)
        {
            MessageText.Text = Properties.Resources.ServiceUnavailable_NotInstalled;
            InstallServiceButton.Visibility = Visibility.Visible;
            SetShieldIcon(InstallShieldIcon);
        }
        else if (!_isServiceInstalled)
        {
            MessageText.Text = Properties.Resources.ServiceUnavailable_NotInstalledNoExe;
        }
        else
        {
            MessageText.Text = Properties.Resources.ServiceUnavailable_NotRunning;
            StartServiceButton.Visibility = Visibility.Visible;
            SetShieldIcon(StartShieldIcon);
        }
    }

    /// <summary>
    /// If the stock shield cannot be loaded or has no source, the image is hidden, so a missing
    /// icon never stops the dialog from showing.
    /// </summary>
    private static void SetShieldIcon(Image target)
    {
        try
        {
            var shieldImage = StockIcons.GetUACShieldImage();
            if (shieldImage?.Source != null)
                target.Source = shieldImage.Source;
            else
                target.Visibility = Visibility.Collapsed;
        }
        catch
        {
            target.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Exceptions from the elevated commands land in the catch, which re-enables the button and
    /// shows the message. These include Process.Start throwing when the elevation prompt is
    /// declined, and the non-zero exit error from RunElevated.
    /// </summary>
    private async void InstallServiceButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            InstallServiceElevated();
            // The button is disabled only after the commands return, so a throw leaves it enabled.
            InstallServiceButton.IsEnabled = false;
            ShowStatus(Properties.Resources.ServiceUnavailable_Installing);

            if (await WaitForServiceAvailableAsync())
                ShowSuccessState();
            else
            {
                InstallServiceButton.IsEnabled = true;
                ShowStatus(string.Format(Properties.Resources.ServiceUnavailable_StartFailed, Properties.Resources.ServiceUnavailable_ServiceDidNotRespond), true);
            }
        }
        catch (Exception ex)
        {
            InstallServiceButton.IsEnabled = true;
            ShowStatus(string.Format(Properties.Resources.ServiceUnavailable_StartFailed, ex.Message), true);
        }
    }

    private async void StartServiceButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StartServiceElevated();
            StartServiceButton.IsEnabled = false;
            ShowStatus(Properties.Resources.ServiceUnavailable_Starting);

            if (await WaitForServiceAvailableAsync())
                ShowSuccessState();
            else
            {
                StartServiceButton.IsEnabled = true;
                ShowStatus(string.Format(Properties.Resources.ServiceUnavailable_StartFailed, Properties.Resources.ServiceUnavailable_ServiceDidNotRespond), true);
            }
        }
        catch (Exception ex)
        {
            StartServiceButton.IsEnabled = true;
            ShowStatus(string.Format(Properties.Resources.ServiceUnavailable_StartFailed, ex.Message), true);
        }
    }

    /// <summary>
    /// The flag must be cleared first; otherwise OnClosing would cancel this close.
    /// </summary>
    private void RestartAppButton_Click(object sender, RoutedEventArgs e)
    {
        _serviceStartedSuccessfully = false;
        DialogResult = true;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowStatus(string message, bool isError = false)
    {
        StatusText.Text = message;
        // Errors use the ServiceErrorBrush resource when it is found and plain red otherwise.
        // Normal status text copies the message text's colour.
        StatusText.Foreground = isError
            ? TryFindResource("ServiceErrorBrush") as Brush ?? new SolidColorBrush(Colors.Red)
            : MessageText.Foreground;
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hiding Close and the title bar close button, together with the OnClosing guard, leaves
    /// restart as the only way out.
    /// </summary>
    private void ShowSuccessState()
    {
        _serviceStartedSuccessfully = true;
        ShowStatus(Properties.Resources.ServiceUnavailable_ServiceStarted);
        InstallServiceButton.Visibility = Visibility.Collapsed;
        StartServiceButton.Visibility = Visibility.Collapsed;
        RestartAppButton.Visibility = Visibility.Visible;
        CloseButton.Visibility = Visibility.Collapsed;
        DisableWindowCloseButton();
    }

    /// <summary>
    /// While the flag is set, every close attempt is cancelled, Alt+F4 included. Otherwise the
    /// watcher is stopped first, so it cannot set DialogResult on a closing window.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_serviceStartedSuccessfully)
        {
            e.Cancel = true;
            return;
        }

        _serviceAvailabilityTimer?.Stop();
        base.OnClosing(e);
    }

    /// <summary>
    /// Needs a live window handle; before load, or without a handle, it quietly does nothing. Only
    /// the 0x80000 bit is cleared from the current style, and every other style bit is written back
    /// unchanged.
    /// </summary>
    private void DisableWindowCloseButton()
    {
        if (!IsLoaded) return;

        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;

        int style = GetWindowLong(hwnd, GWL_STYLE);
        SetWindowLong(hwnd, GWL_STYLE, style & ~WS_SYSMENU);
    }

    #region Service Management

    /// <summary>
    /// Reading Status forces a lookup of the name, and ServiceController throws
    /// InvalidOperationException when no service by that name is registered. Any other failure also
    /// counts as not installed.
    /// </summary>
    private static bool IsServiceInstalled()
    {
        try
        {
            using var sc = new ServiceController(Config.ServiceName);
            _ = sc.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Finds the service executable in <see cref="SharedConfig.StartupPath"/>.
    /// </summary>
    private static string? FindServiceExe()
    {
        try
        {
            string servicePath = Path.Combine(SharedConfig.StartupPath, Config.ServiceExeFileName);
            return File.Exists(servicePath) ? servicePath : null;
        }
        catch
        {
            return null;
        }
    }

    private void InstallServiceElevated()
    {
        string name = Config.ServiceName;
        string displayName = Config.ServiceDisplayName;
        string description = Config.ServiceDescription;
        // The path is non-null here because the install button is shown only when the executable
        // was found.
        string exePath = _serviceExePath!;

        // sc.exe expects a space after each "option=" token. The path gets an inner pair of
        // escaped quotes so that a path with spaces is stored as one quoted command. Each of the
        // three calls raises its own elevation prompt and they run in order, so a failed create
        // throws before description and start run.
        RunElevated("sc.exe",
            $"create {name} binPath= \"\\\"{exePath}\\\"\" start= auto DisplayName= \"{displayName}\"");
        RunElevated("sc.exe", $"description {name} \"{description}\"");
        RunElevated("sc.exe", $"start {name}");
    }

    private static void StartServiceElevated()
    {
        RunElevated("sc.exe", $"start {Config.ServiceName}");
    }

    /// <summary>
    /// The runas verb only works with UseShellExecute. The method waits up to 10 seconds. Only an
    /// exited process with a non-zero code throws, so a process still running after the wait, or a
    /// null process, counts as success.
    /// </summary>
    private static void RunElevated(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };

        using var process = Process.Start(startInfo);
        if (process != null)
        {
            process.WaitForExit(10000);
            if (process.HasExited && process.ExitCode != 0)
                throw new InvalidOperationException(string.Format(Properties.Resources.ServiceUnavailable_CommandFailed, fileName, process.ExitCode));
        }
    }

    /// <summary>
    /// Waits for the service pipe to appear.
    /// </summary>
    private static async Task<bool> WaitForServiceAvailableAsync()
    {
        // Returns true on the first check that finds the pipe. Checks happen at about 0, 0.5 … 4.5
        // seconds. The final pause is not followed by another check, so the method returns false
        // at about 5 seconds.
        for (int i = 0; i < ServiceStartRetryCount; i++)
        {
            if (GlobalServiceManager.DoesPipeExist())
                return true;

            await Task.Delay(ServiceStartRetryDelayMs);
        }

        return false;
    }

    #endregion
}
