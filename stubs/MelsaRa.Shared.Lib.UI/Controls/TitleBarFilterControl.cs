// Stand-in for the maker's title-bar search box (MelsaRa.Shared.Lib.UI.Controls.TitleBarFilterControl).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// The search box of the main window's title bar, with a line of information beside it and Ctrl+F to reach it.
/// </summary>
public class TitleBarFilterControl : FilterControl
{
    private readonly TextBlock _informationalTextBlock;

    public TitleBarFilterControl()
    {
        _informationalTextBlock = new TextBlock
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Visibility = Visibility.Collapsed
        };
        Grid.SetColumn(_informationalTextBlock, 0);
        LayoutRoot.Children.Add(_informationalTextBlock);
    }

    public string InformationalText
    {
        get => _informationalTextBlock.Text;
        set
        {
            _informationalTextBlock.Text = value ?? string.Empty;
            _informationalTextBlock.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public void HookCtrlF(Window window)
    {
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                FocusFilter();
                e.Handled = true;
            }
        };
    }
}
