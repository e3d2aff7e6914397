// Stand-in for the maker's window extensions (MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions.SingleInstanceEx).
using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;

/// <summary>
/// One window per program and user session: a second start signals the first, which comes to the front, and then ends.
/// A second start waits a few seconds for the first to end, so a restart of the program is not taken for a second start.
/// </summary>
public static class SingleInstanceEx
{
    private static Mutex? _mutex;
    private static EventWaitHandle? _signal;

    public static void InitSingleInstance(Window window)
    {
        if (_mutex != null)
            return;

        string name = "Local\\" + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "App") + ".SingleInstance";
        var mutex = new Mutex(false, name + ".Owner");
        bool owned;
        try
        {
            owned = mutex.WaitOne(TimeSpan.FromSeconds(3));
        }
        catch (AbandonedMutexException)
        {
            owned = true;
        }

        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Show");
        if (!owned)
        {
            signal.Set();
            signal.Dispose();
            mutex.Dispose();
            Application.Current?.Shutdown();
            return;
        }

        _mutex = mutex;
        _signal = signal;
        var thread = new Thread(() =>
        {
            while (signal.WaitOne())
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
