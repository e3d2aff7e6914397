/*
 * Builds the registration wizard for the app license. It fills in the product name, icon, version
 * and the buy and home-page links, allows an overdue trial, and forwards the wizard's callback to
 * updateLicenseInMainWindow, which may be null.
 */
using MelsaRa.License.ClientLib;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.ShutUp10.WinApp.Licensing;

internal class AppRegWizard : RegWizard
{
	public AppRegWizard(Func<bool>? updateLicenseInMainWindow, AppClientLicense license) : base(new RegWizardInfo(license)
	{
		AllowOverdueTrial = true,
		BuyNowCallback = SharedGlobals.OpenBuyNow,
		OpenHomePageCallback = SharedGlobals.OpenHomePage,
		ProductIcon = SharedGlobals.ApplicationIcon,
		ProductName = SharedGlobals.ApplicationNameFull,
		ProductVersion = Product.VersionWithoutRevision
	}, () => updateLicenseInMainWindow?.Invoke())
	{
	}
}
