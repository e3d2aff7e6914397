/*
 * Sets up a window for a short guide: the constructor loads its content, icon and centered
 * position, and once the native window source is initialized it turns on maximize and snap layout
 * handling.
 */
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using System.Windows;

namespace MelsaRa.ShutUp10.WinApp.UI.Dialogs
{
  /// <summary>
  /// Interaction logic for ShortGuideDialog.xaml
  /// </summary>
  public partial class ShortGuideDialog : Window
  {
    public ShortGuideDialog()
    {
      InitializeComponent();
      Icon = Shared.Lib.UI.Support.SafeIconLoader.LoadIconSafely(SharedGlobals.ApplicationIcon);
      this.CenterWindow();
    }

    protected override void OnSourceInitialized(System.EventArgs e)
    {
      base.OnSourceInitialized(e);
      this.InitMaximizeWindow();
      this.InitSnapLayout();
    }
  }
}
