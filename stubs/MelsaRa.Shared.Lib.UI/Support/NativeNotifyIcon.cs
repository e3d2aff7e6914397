// Stand-in for the maker's tray icon (MelsaRa.Shared.Lib.UI.Support.NativeNotifyIcon), built on the Windows Forms NotifyIcon.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// A notification-area icon with a WPF context menu (right click), commands for left and double click, and balloon tips.
/// </summary>
public sealed class NativeNotifyIcon : IDisposable
{
    private readonly Forms.NotifyIcon _notifyIcon;
    private System.Drawing.Icon? _icon;
    private bool _disposed;

    public NativeNotifyIcon(string iconUri, string toolTipText)
    {
        _notifyIcon = new Forms.NotifyIcon();
        UpdateIcon(iconUri);
        // Without an icon Windows shows no tray entry; the program's own icon stands in.
        if (_notifyIcon.Icon == null)
            _notifyIcon.Icon = ProgramIcon();
        ToolTipText = toolTipText;
        _notifyIcon.MouseClick += NotifyIcon_MouseClick;
        _notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
        _notifyIcon.Visible = true;
    }

    /// <summary>
    /// Set when the user chose to exit, so closing the main window ends the program instead of hiding it in the tray.
    /// </summary>
    public bool IsExiting { get; set; }

    public ContextMenu? ContextMenu { get; set; }

    public ICommand? LeftClickCommand { get; set; }

    public ICommand? DoubleClickCommand { get; set; }

    public string ToolTipText
    {
        get => _notifyIcon.Text;
        // Windows limits the tray tooltip to 127 characters.
        set => _notifyIcon.Text = value == null ? string.Empty : value.Length > 127 ? value[..127] : value;
    }

    public void ShowBalloonTip(int timeoutMs, string title, string text, Forms.ToolTipIcon icon)
    {
        if (_disposed)
            return;

        _notifyIcon.ShowBalloonTip(timeoutMs, title, text, icon);
    }

    /// <summary>
    /// Loads the icon from a pack URI; an icon that cannot be loaded leaves the current one.
    /// </summary>
    public void UpdateIcon(string iconUri)
    {
        if (_disposed)
            return;

        try
        {
            var info = Application.GetResourceStream(new Uri(iconUri, UriKind.Absolute));
            if (info == null)
                return;
            using var stream = info.Stream;
            var icon = new System.Drawing.Icon(stream, Forms.SystemInformation.SmallIconSize);

            _notifyIcon.Icon = icon;
            _icon?.Dispose();
            _icon = icon;
        }
        catch (Exception)
        {
        }
    }

    private static System.Drawing.Icon ProgramIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } path && System.Drawing.Icon.ExtractAssociatedIcon(path) is { } icon)
                return icon;
        }
        catch (Exception)
        {
        }

        return System.Drawing.SystemIcons.Application;
    }

    private void NotifyIcon_MouseClick(object? sender, Forms.MouseEventArgs e)
    {
        if (e.Button == Forms.MouseButtons.Left)
        {
            Execute(LeftClickCommand);
        }
        else if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
        {
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
            // The menu needs a foreground window of this process to close when the user clicks elsewhere.
            if (PresentationSource.FromVisual(ContextMenu) is System.Windows.Interop.HwndSource source)
                SetForegroundWindow(source.Handle);
        }
    }

    private void NotifyIcon_MouseDoubleClick(object? sender, Forms.MouseEventArgs e)
    {
        if (e.Button == Forms.MouseButtons.Left)
            Execute(DoubleClickCommand);
    }

    private static void Execute(ICommand? command)
    {
        if (command != null && command.CanExecute(null))
            command.Execute(null);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _icon?.Dispose();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
}
