using MelsaRa.ShutUp10.WinApp.Properties;
using MelsaRa.ShutUp10.WinApp.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.WinApp.UI.Controls;

/// <summary>
/// Interaction logic for <see cref="SecureBootCertificatesControl"/>.
/// Sets up a <see cref="SecureBootCertificatesViewModel"/> as its DataContext.
/// </summary>
public partial class SecureBootCertificatesControl : UserControl
{
	/// <summary>
	/// Initialises a new instance of <see cref="SecureBootCertificatesControl"/>.
	/// </summary>
	/// <param name="showTechnicalDetails">
	/// Passed to the view model to decide whether the technical details are shown.
	/// </param>
	public SecureBootCertificatesControl(bool showTechnicalDetails)
	{
		InitializeComponent();

		// Each control gets its own view model. Because there is no parameterless constructor,
		// XAML cannot create this control directly.
		this.DataContext = new SecureBootCertificatesViewModel(showTechnicalDetails);
	}
}
