// Stand-in for the maker's check box control (MelsaRa.Shared.Lib.UI.Controls.CheckBoxControl).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A check box whose CheckBoxChanged event is raised only when the user toggles it, not when IsChecked is set from code.
/// </summary>
public class CheckBoxControl : UserControl
{
    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.Register(nameof(IsChecked), typeof(bool?), typeof(CheckBoxControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly RoutedEvent CheckBoxChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(CheckBoxChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckBoxControl));

    public CheckBoxControl()
    {
        var checkBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        checkBox.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new Binding(nameof(IsChecked)) { Source = this, Mode = BindingMode.TwoWay });
        checkBox.Click += (_, _) => RaiseEvent(new RoutedEventArgs(CheckBoxChangedEvent, this));
        Content = checkBox;
    }

    public bool? IsChecked
    {
        get => (bool?)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public event RoutedEventHandler CheckBoxChanged
    {
        add => AddHandler(CheckBoxChangedEvent, value);
        remove => RemoveHandler(CheckBoxChangedEvent, value);
    }
}
