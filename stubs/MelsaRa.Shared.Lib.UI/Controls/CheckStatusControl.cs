// Stand-in for the maker's status icon control (MelsaRa.Shared.Lib.UI.Controls.CheckStatusControl and CheckStatusEnum).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Controls;

public enum CheckStatusEnum
{
    NotChecked,
    Checked,
    Informative
}

/// <summary>
/// A small icon: a green check mark, a blue information sign or a red cross.
/// </summary>
public class CheckStatusControl : UserControl
{
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(CheckStatusEnum), typeof(CheckStatusControl),
            new PropertyMetadata(CheckStatusEnum.NotChecked, (d, _) => ((CheckStatusControl)d).UpdateIcon()));

    private readonly TextBlock _icon;

    public CheckStatusControl()
    {
        _icon = new TextBlock
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        Content = _icon;
        UpdateIcon();
    }

    public CheckStatusEnum Status
    {
        get => (CheckStatusEnum)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    private void UpdateIcon()
    {
        switch (Status)
        {
            case CheckStatusEnum.Checked:
                _icon.Text = "\uE73E";
                _icon.SetResourceReference(TextBlock.ForegroundProperty, "StatusRecommendedBrush");
                break;
            case CheckStatusEnum.Informative:
                _icon.Text = "\uE946";
                _icon.SetResourceReference(TextBlock.ForegroundProperty, "IconAccentBlueBrush");
                break;
            default:
                _icon.Text = "\uE711";
                _icon.SetResourceReference(TextBlock.ForegroundProperty, "StatusCriticalBrush");
                break;
        }
    }
}
