using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls;

/// <summary>
/// A control that displays a privacy status indicator with a doughnut chart visualization.
/// Shows the number of applied privacy settings compared to total available settings.
/// </summary>
public partial class StatusIndicatorControl : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StatusIndicatorControl"/> class.
    /// Sets up the UI components for displaying privacy status with visual indicators.
    /// </summary>
    public StatusIndicatorControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The label is bound in the markup; the callback only re-applies the chart and width state.
    /// </summary>
    public static readonly DependencyProperty StatusNameProperty =
        DependencyProperty.Register(nameof(StatusName), typeof(string), typeof(StatusIndicatorControl),
            new PropertyMetadata(string.Empty, OnStatusNameChanged));

    public static readonly DependencyProperty StatusColorProperty =
        DependencyProperty.Register(nameof(StatusColor), typeof(Brush), typeof(StatusIndicatorControl),
            new PropertyMetadata(Brushes.Gray));

    public static readonly DependencyProperty AppliedCountProperty =
        DependencyProperty.Register(nameof(AppliedCount), typeof(int), typeof(StatusIndicatorControl),
            new PropertyMetadata(0, OnCountsChanged));

    public static readonly DependencyProperty TotalCountProperty =
        DependencyProperty.Register(nameof(TotalCount), typeof(int), typeof(StatusIndicatorControl),
            new PropertyMetadata(0, OnCountsChanged));

    /// <summary>
    /// The default format comes from resources and is read once, when the property is registered.
    /// </summary>
    public static readonly DependencyProperty CountTextFormatProperty =
        DependencyProperty.Register(nameof(CountTextFormat), typeof(string), typeof(StatusIndicatorControl),
            new PropertyMetadata(Properties.Resources.PremiumOverview_Status_Count, OnCountsChanged));

    /// <summary>
    /// Gets or sets the display name for this privacy status category.
    /// Shown as a label above the doughnut chart indicator.
    /// </summary>
    public string StatusName
    {
        get => (string)GetValue(StatusNameProperty);
        set => SetValue(StatusNameProperty, value);
    }

    /// <summary>
    /// Gets or sets the brush representing this privacy status category.
    /// </summary>
    public Brush StatusColor
    {
        get => (Brush)GetValue(StatusColorProperty);
        set => SetValue(StatusColorProperty, value);
    }

    /// <summary>
    /// Gets or sets the number of privacy settings currently enabled in this category.
    /// Updates the doughnut chart and count display when modified.
    /// </summary>
    public int AppliedCount
    {
        get => (int)GetValue(AppliedCountProperty);
        set => SetValue(AppliedCountProperty, value);
    }

    /// <summary>
    /// Gets or sets the total number of settings available in this category.
    /// </summary>
    public int TotalCount
    {
        get => (int)GetValue(TotalCountProperty);
        set => SetValue(TotalCountProperty, value);
    }

    /// <summary>
    /// Gets or sets the format string for displaying the count below the doughnut chart.
    /// Uses placeholders {0} for AppliedCount and {1} for TotalCount values.
    /// </summary>
    public string CountTextFormat
    {
        get => (string)GetValue(CountTextFormatProperty);
        set => SetValue(CountTextFormatProperty, value);
    }

    private static void OnStatusNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusIndicatorControl control)
        {
            control.UpdateStatusVisibility();
        }
    }

    /// <summary>
    /// Shared by AppliedCount, TotalCount and CountTextFormat, so a change to any of them
    /// re-renders the text and the chart state.
    /// </summary>
    private static void OnCountsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StatusIndicatorControl control)
        {
            control.UpdateCountText();
            control.UpdateStatusVisibility();
        }
    }

    private void UpdateStatusVisibility()
    {
        // A category with no settings shows its chart disabled, whatever AppliedCount is.
        DoughnutChart.IsDisabled = TotalCount == 0;
        // Shorter width for disabled categories
        MainPanel.MaxWidth = TotalCount == 0 ? 150 : 200;
    }

    private void UpdateCountText()
    {
        if (CountText != null)
        {
            // With TotalCount 0 the text is only hidden, not rewritten, so it keeps its previous
            // value.
            if (TotalCount == 0)
            {
                // Hidden rather than Collapsed keeps the text's layout space, so the indicator's
                // height stays the same when a category has no settings.
                CountText.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                CountText.Visibility = System.Windows.Visibility.Visible;
                // {0} is AppliedCount and {1} is TotalCount; a format "{0} of {1}" with 3 and 10
                // gives "3 of 10". A format with a higher index throws FormatException.
                CountText.Text = string.Format(CountTextFormat, AppliedCount, TotalCount);
            }
        }
    }
}
