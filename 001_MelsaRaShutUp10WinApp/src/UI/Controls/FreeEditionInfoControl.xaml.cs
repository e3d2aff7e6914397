using MelsaRa.ShutUp10.WinApp.ViewModel;
using MelsaRa.Shared.Lib.Products;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.WinApp.UI.Controls;

/// <summary>
/// Informational banner that warns against running the two editions side by side.
/// Raises events when it is dismissed or when it should not be shown again.
/// </summary>
public partial class FreeEditionConflictBanner : UserControl
{
	public event EventHandler DismissClicked;
	public event EventHandler DoNotShowAgainClicked;

	public FreeEditionConflictBanner()
	{
		this.InitializeComponent();
	}

	public void ShowBanner()
	{
		this.Visibility = Visibility.Visible;
	}

	public void HideBanner()
	{
		this.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// The banner hides itself before raising the event, so handlers already see it collapsed. Both
	/// buttons hide it; only the raised event differs.
	/// </summary>
	private void DismissButton_Click(object sender, RoutedEventArgs e)
	{
		this.HideBanner();
		this.DismissClicked?.Invoke(this, EventArgs.Empty);
	}

	private void DoNotShowAgainButton_Click(object sender, RoutedEventArgs e)
	{
		this.HideBanner();
		this.DoNotShowAgainClicked?.Invoke(this, EventArgs.Empty);
	}
}
