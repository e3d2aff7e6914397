// Stand-in for the maker's window helpers (MelsaRa.Shared.Lib.UI.Support.WindowEx: centring, bringing to the foreground).
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MelsaRa.Shared.Lib.UI.Support;

public static class WindowEx
{
    public static void CenterScreen(Window window)
    {
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// Centres the window over its owner, taking the visible main window as owner when none is set; otherwise on the screen.
    /// </summary>
    public static void CenterWindow(this Window window)
    {
        if (window.Owner == null && Application.Current?.MainWindow is { IsVisible: true } main && !ReferenceEquals(main, window))
            window.Owner = main;

        window.WindowStartupLocation = window.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// Shows the window with its taskbar button (hiding it to the tray removes the button), restores it from minimised and
    /// brings it to the front.
    /// </summary>
    public static void RestoreToForeground(this Window window)
    {
        window.ShowInTaskbar = true;
        if (!window.IsVisible)
            window.Show();

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.ForceToForeground();
    }

    /// <summary>
    /// Activates the window and asks Windows to make it the foreground window.
    /// </summary>
    public static void ForceToForeground(this Window window)
    {
        if (!window.IsVisible)
            window.Show();

        window.Activate();
        // Toggling Topmost lifts the window above others even when activation alone is refused.
        bool topmost = window.Topmost;
        window.Topmost = true;
        window.Topmost = topmost;

        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero && OperatingSystem.IsWindows())
            SetForegroundWindow(handle);

        window.Focus();
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
