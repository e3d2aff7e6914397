// Stand-in for the maker's window extensions (MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions.MaximizeWindow).
using System.Windows;

namespace MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;

public static class MaximizeWindow
{
    /// <summary>
    /// Gives a window without a style of its own the shared window template (title bar with the search box PART_FILTER,
    /// from the merged Styles.xaml) and applies it at once, so template parts can be found.
    /// The window keeps the system frame, so maximising fits the work area.
    /// </summary>
    public static void InitMaximizeWindow(this Window window)
    {
        if (window.Style == null && window.TryFindResource("MetroWindowStyle") is Style style)
            window.Style = style;

        window.ApplyTemplate();
    }
}
