// Stand-in for the maker's window extensions (MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions.SingleInstanceEx).
using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;

/// <summary>
/// One window per program and user session: a second start signals the first, which comes to the front, and then ends.
/// </summary>
public static class SingleInstanceEx
{
    private static EventWaitHandle? _signal;

    public static void InitSingleInstance(Window window)
    {
        if (_signal != null)
            return;

        string name = "Local\\" + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "App") + ".SingleInstance";
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, name, out bool createdNew);
        if (!createdNew)
        {
            signal.Set();
            signal.Dispose();
            Application.Current?.Shutdown();
            return;
        }

        _signal = signal;
        var thread = new Thread(() =>
        {
            while (_signal.WaitOne())
            {
                if (window.Dispatcher.HasShutdownStarted)
                    return;
                window.Dispatcher.BeginInvoke(() => window.RestoreToForeground());
            }
        })
        {
            IsBackground = true,
            Name = "SingleInstance"
        };
        thread.Start();
    }
}
