// Stand-in for the maker's registration wizard (MelsaRa.License.RegWizardLib.Logic: RegWizard, RegWizardInfo).
// A plain window: it shows that no licence is registered and cannot register one, since the licence check always refuses.
using System.Windows;
using System.Windows.Controls;
using MelsaRa.License.ClientLib;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using Res = MelsaRa.License.RegWizardLib.Properties.Resources;

namespace MelsaRa.License.RegWizardLib.Logic;

public class RegWizardInfo
{
    public RegWizardInfo(ClientLicense license)
    {
        License = license;
    }

    public ClientLicense License { get; }
    public bool AllowOverdueTrial { get; set; }
    public Action? BuyNowCallback { get; set; }
    public Action? OpenHomePageCallback { get; set; }
    public string? ProductIcon { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductVersion { get; set; } = string.Empty;
}

public class RegWizard
{
    private readonly RegWizardInfo _info;
    private readonly Action _onUpdate;

    public RegWizard(RegWizardInfo info, Action onUpdate)
    {
        _info = info;
        _onUpdate = onUpdate;
    }

    /// <summary>
    /// Shows the registration window, centred on the screen or over the main window.
    /// </summary>
    public bool? ShowDialog(bool centerScreen)
    {
        var window = new Window
        {
            Title = string.Format(Res.RegWizard_Title, _info.ProductName),
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = true,
            MaxWidth = 520
        };
        if (SafeIconLoader.LoadIconSafely(_info.ProductIcon ?? string.Empty) is { } icon)
            window.Icon = icon;
        if (centerScreen)
            WindowEx.CenterScreen(window);
        else
            window.CenterWindow();

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = _info.ProductName + " " + _info.ProductVersion, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = _info.License.HasLicense ? Res.RegWizard_Licensed : Res.RegWizard_NoLicense, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });

        panel.Children.Add(new TextBlock { Text = Res.RegWizard_SerialNo_Label });
        var serial = new TextBox { Margin = new Thickness(0, 4, 0, 0), MinWidth = 320 };
        panel.Children.Add(serial);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(MakeButton(Res.RegWizard_Register, () =>
        {
            MessageBoxEx.Show(Res.RegWizard_CannotRegister, window.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            _onUpdate();
        }));
        if (_info.BuyNowCallback != null)
            buttons.Children.Add(MakeButton(Res.RegWizard_BuyNow, _info.BuyNowCallback));
        if (_info.OpenHomePageCallback != null)
            buttons.Children.Add(MakeButton(Res.RegWizard_HomePage, _info.OpenHomePageCallback));
        var close = MakeButton(Res.RegWizard_Close, window.Close);
        close.IsCancel = true;
        buttons.Children.Add(close);
        panel.Children.Add(buttons);

        window.Content = panel;
        return window.ShowDialog();
    }

    private static Button MakeButton(string text, Action onClick)
    {
        var button = new Button { Content = text, MinWidth = 88, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 4, 0, 0) };
        button.Click += (_, _) => onClick();
        return button;
    }
}
