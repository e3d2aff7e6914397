// Stand-in for the maker's window extensions (MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions.SnapLayoutEx).
using System.Windows;

namespace MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;

public static class SnapLayoutEx
{
    /// <summary>
    /// The stand-in window template keeps the system frame, whose maximise button already offers the snap layouts;
    /// a window that cannot be maximised gets none.
    /// </summary>
    public static void InitSnapLayout(this Window window)
    {
    }
}
