// Stand-in for the maker's trial bar (MelsaRa.License.RegWizardLib.UI.Controls.TrialBar2Control): a plain bar with the trial days and a register button.
using System.Windows;
using System.Windows.Controls;
using Res = MelsaRa.License.RegWizardLib.Properties.Resources;

namespace MelsaRa.License.RegWizardLib.UI.Controls;

public class TrialBar2Control : UserControl
{
    private readonly TextBlock _text;

    public TrialBar2Control()
    {
        _text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var register = new Button { Content = Res.TrialBar_RegisterNow, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(12, 0, 0, 0) };
        register.Click += (_, _) => LaunchRegWizardCallback?.Invoke();

        var panel = new DockPanel { Margin = new Thickness(8, 4, 8, 4) };
        DockPanel.SetDock(register, Dock.Right);
        panel.Children.Add(register);
        panel.Children.Add(_text);

        var border = new Border { Child = panel, BorderThickness = new Thickness(0, 1, 0, 0) };
        border.SetResourceReference(Border.BorderBrushProperty, "StatusLimitedBrush");
        Content = border;
    }

    public Action? LaunchRegWizardCallback { get; set; }

    public bool IsTrialOverdue { get; set; }

    public void SetDaysLeft(int daysLeft)
    {
        _text.Text = IsTrialOverdue || daysLeft < 1 ? Res.TrialBar_Overdue : string.Format(Res.TrialBar_DaysLeft, daysLeft);
    }
}
