// Stand-in for the maker's product cards control (MelsaRa.Shared.Lib.Products.Controls.ProductCards.ProductCardsControl).
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Products.Catalog;

namespace MelsaRa.Shared.Lib.Products.Controls.ProductCards;

/// <summary>
/// Lists the product cards, one bordered box per product.
/// </summary>
public class ProductCardsControl : UserControl
{
    public class ProductCardsData
    {
        public ProductCardsData(string appId)
        {
            // The plain cards need no app id.
        }

        public ProductCardsPresentation Presentation { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public ProductEntry? AppEntry { get; set; }
        public bool IsNewsletterSubscribed { get; set; }
        public Action? OnNewsletterSubscribed { get; set; }
        public IReadOnlyList<ProductEntry> Cards { get; set; } = Array.Empty<ProductEntry>();
    }

    public ProductCardsControl(ProductCardsData data)
    {
        var panel = new WrapPanel();
        foreach (var card in data.Cards.Where(c => !ReferenceEquals(c, data.AppEntry)))
        {
            panel.Children.Add(new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = SystemColors.ActiveBorderBrush,
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 8, 8),
                Width = 180,
                Child = new TextBlock { Text = card.Id, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }
            });
        }
        Content = panel;
    }
}
