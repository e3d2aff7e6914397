// Stand-in for the maker's product cards window (MelsaRa.Shared.Lib.Products.ProductCardsDialog, ProductCardsPresentation).
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Products.Controls.ProductCards;

namespace MelsaRa.Shared.Lib.Products;

public enum ProductCardsPresentation
{
    FirstVisit,
    Browse
}

/// <summary>
/// Title, text, the product cards, a newsletter button while not subscribed, and on the first visit a "do not show again" box.
/// </summary>
public class ProductCardsDialog : Window
{
    private readonly CheckBox? _doNotShowAgain;

    public ProductCardsDialog(ProductCardsControl.ProductCardsData data)
    {
        Title = data.Title;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        if (Application.Current?.MainWindow is { IsVisible: true } main)
        {
            Owner = main;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = data.Title, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = data.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new ProductCardsControl(data));

        if (!data.IsNewsletterSubscribed && data.OnNewsletterSubscribed != null)
        {
            var newsletter = new Button { Content = Properties.Resources.ProductCards_Newsletter_Subscribe, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 8, 0, 0) };
            newsletter.Click += (_, _) =>
            {
                data.OnNewsletterSubscribed();
                data.IsNewsletterSubscribed = true;
                newsletter.IsEnabled = false;
            };
            panel.Children.Add(newsletter);
        }

        var bottom = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        var close = new Button { Content = Properties.Resources.ProductCards_Close, IsDefault = true, IsCancel = true, MinWidth = 88, Padding = new Thickness(10, 3, 10, 3) };
        close.Click += (_, _) => DialogResult = true;
        DockPanel.SetDock(close, Dock.Right);
        bottom.Children.Add(close);

        DoNotShowAgainOffered = data.Presentation == ProductCardsPresentation.FirstVisit;
        if (DoNotShowAgainOffered)
        {
            _doNotShowAgain = new CheckBox { Content = Properties.Resources.ProductCards_DoNotShowAgain, VerticalAlignment = VerticalAlignment.Center };
            bottom.Children.Add(_doNotShowAgain);
        }
        panel.Children.Add(bottom);

        Content = panel;
    }

    public bool DoNotShowAgainOffered { get; }

    public bool DoNotShowAgain => _doNotShowAgain?.IsChecked == true;
}
