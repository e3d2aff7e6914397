using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.WinApp.Properties;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MelsaRa.ShutUp10.WinApp.UI.Dialogs
{
  /// <summary>
  /// Modal prompt shown when one or more settings in ON-state conflict with the
  /// Windows Insider preferences.
  /// </summary>
  public partial class WindowsInsiderConflictDialog : Window
  {
    /// <summary>
    /// Builds the prompt and lists every setting that will be disabled if the user accepts.
    /// </summary>
    /// <param name="affectedSettingNames">
    /// Friendly names of the settings that will be turned OFF when the user clicks
    /// "Disable and continue".
    /// </param>
    public WindowsInsiderConflictDialog(IEnumerable<string> affectedSettingNames)
    {
      InitializeComponent();
      this.CenterWindow();

      // A null list is treated as empty, so the dialog shows no names rather than throwing. The
      // list is materialised once with ToList.
      AffectedSettingsList.ItemsSource = (affectedSettingNames ?? Enumerable.Empty<string>())
        .Select(name => "•  " + name)
        .ToList();
    }

    private void DisableButton_Click(object sender, RoutedEventArgs e)
    {
      // Setting DialogResult also closes a window opened with ShowDialog, which then returns true.
      // The following Close has no further effect in that case.
      DialogResult = true;
      Close();
    }

    private void KeepButton_Click(object sender, RoutedEventArgs e)
    {
      // false tells the caller to keep the conflicting settings on. Closing through the title bar
      // also returns false from ShowDialog.
      DialogResult = false;
      Close();
    }
  }
}
