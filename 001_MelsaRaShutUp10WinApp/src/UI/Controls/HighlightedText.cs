using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MelsaRa.ShutUp10.WinApp.UI.Controls;

/// <summary>
/// Shows a text carrying the search markup &lt;hl&gt;…&lt;/hl&gt; in a TextBlock, the marked parts in bold.
/// </summary>
public static class HighlightedText
{
	public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached("Text", typeof(string), typeof(HighlightedText), new PropertyMetadata(null, OnTextChanged));

	public static string GetText(DependencyObject d) => (string)d.GetValue(TextProperty);

	public static void SetText(DependencyObject d, string value) => d.SetValue(TextProperty, value);

	private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not TextBlock textBlock)
			return;
		textBlock.Inlines.Clear();
		// The tags come in pairs, so every second part is a match.
		string[] parts = Regex.Split(e.NewValue as string ?? string.Empty, "</?hl>");
		for (int i = 0; i < parts.Length; i++)
			textBlock.Inlines.Add(i % 2 == 1 ? new Bold(new Run(parts[i])) : new Run(parts[i]));
	}
}
