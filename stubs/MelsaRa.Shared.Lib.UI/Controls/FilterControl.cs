// Stand-in for the maker's search box control (MelsaRa.Shared.Lib.UI.Controls.FilterControl).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>
/// A search box that raises ApplyFilter when the user pauses typing (AutoFireMilliseconds), presses Enter or clears it with Escape.
/// Setting FilterText from code raises nothing.
/// </summary>
public class FilterControl : UserControl
{
    public static readonly DependencyProperty FilterTextProperty =
        DependencyProperty.Register(nameof(FilterText), typeof(string), typeof(FilterControl),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnFilterTextChanged));

    public static readonly RoutedEvent ApplyFilterEvent =
        EventManager.RegisterRoutedEvent(nameof(ApplyFilter), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FilterControl));

    private readonly DispatcherTimer _timer;
    private bool _settingFromCode;

    protected readonly TextBox FilterTextBox;
    protected readonly Grid LayoutRoot;

    public FilterControl()
    {
        FilterTextBox = new TextBox { MinWidth = 120, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(2) };
        FilterTextBox.TextChanged += FilterTextBox_TextChanged;
        FilterTextBox.KeyDown += FilterTextBox_KeyDown;

        LayoutRoot = new Grid();
        LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(FilterTextBox, 1);
        LayoutRoot.Children.Add(FilterTextBox);
        Content = LayoutRoot;

        _timer = new DispatcherTimer();
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            RaiseApplyFilter();
        };
    }

    public event RoutedEventHandler ApplyFilter
    {
        add => AddHandler(ApplyFilterEvent, value);
        remove => RemoveHandler(ApplyFilterEvent, value);
    }

    public string FilterText
    {
        get => (string)GetValue(FilterTextProperty);
        set => SetValue(FilterTextProperty, value);
    }

    /// <summary>
    /// Delay after the last keystroke before ApplyFilter is raised; 0 raises it at once.
    /// </summary>
    public int AutoFireMilliseconds { get; set; } = 500;

    /// <summary>
    /// Moves the keyboard focus into the search box.
    /// </summary>
    protected void FocusFilter()
    {
        FilterTextBox.Focus();
        FilterTextBox.SelectAll();
    }

    private static void OnFilterTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (FilterControl)d;
        string text = (string?)e.NewValue ?? string.Empty;
        if (control.FilterTextBox.Text == text)
            return;

        control._settingFromCode = true;
        try
        {
            control._timer.Stop();
            control.FilterTextBox.Text = text;
        }
        finally
        {
            control._settingFromCode = false;
        }
    }

    private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_settingFromCode)
            return;

        _settingFromCode = true;
        try
        {
            FilterText = FilterTextBox.Text;
        }
        finally
        {
            _settingFromCode = false;
        }

        _timer.Stop();
        if (AutoFireMilliseconds <= 0)
        {
            RaiseApplyFilter();
            return;
        }

        _timer.Interval = TimeSpan.FromMilliseconds(AutoFireMilliseconds);
        _timer.Start();
    }

    private void FilterTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _timer.Stop();
            RaiseApplyFilter();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && FilterTextBox.Text.Length > 0)
        {
            FilterTextBox.Clear();
            _timer.Stop();
            RaiseApplyFilter();
            e.Handled = true;
        }
    }

    private void RaiseApplyFilter() => RaiseEvent(new RoutedEventArgs(ApplyFilterEvent, this));
}
