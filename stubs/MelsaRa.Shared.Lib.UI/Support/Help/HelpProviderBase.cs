// Stand-in for the maker's help provider (MelsaRa.Shared.Lib.UI.Support.Help.HelpProviderBase).
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace MelsaRa.Shared.Lib.UI.Support.Help;

public static class HelpProviderBase
{
    /// <summary>
    /// Help ID of an element; the nearest one up the tree from the focused element is used, -1 when none is set.
    /// </summary>
    public static readonly DependencyProperty HelpIDProperty =
        DependencyProperty.RegisterAttached("HelpID", typeof(int), typeof(HelpProviderBase), new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.Inherits));

    public static int GetHelpID(DependencyObject element) => (int)element.GetValue(HelpIDProperty);

    public static void SetHelpID(DependencyObject element, int value) => element.SetValue(HelpIDProperty, value);

    public static Action<int>? ShowOnlineHelpCallback { get; set; }

    public static void ShowOnlineHelpWnd(IntPtr hwnd)
    {
        int helpId = -1;
        if (Keyboard.FocusedElement is DependencyObject focused)
            helpId = GetHelpID(focused);
        else if (HwndSource.FromHwnd(hwnd)?.RootVisual is DependencyObject root)
            helpId = GetHelpID(root);

        ShowOnlineHelpCallback?.Invoke(helpId);
    }
}
