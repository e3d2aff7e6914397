// Stand-in for the maker's wait cursor helper (MelsaRa.Shared.Lib.UI.Support.WaitCursor).
using System.Windows;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// Shows the wait cursor over the application until disposed; nested uses restore the cursor they found.
/// </summary>
public sealed class WaitCursor : IDisposable
{
    private readonly Cursor? _previous;
    private readonly bool _onUiThread;

    public WaitCursor()
    {
        _onUiThread = Application.Current?.Dispatcher.CheckAccess() == true;
        if (_onUiThread)
        {
            _previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }
    }

    public void Dispose()
    {
        if (_onUiThread)
            Mouse.OverrideCursor = _previous;
    }
}
