using System.Windows;

namespace MelsaRa.ShutUp10.WinApp.UI.Dialogs
{
  /// <summary>
  /// First-use explanation of edit mode; the caller reads DoNotShowAgain after it closes.
  /// </summary>
  public partial class EditModeExplanationDialog : Window
  {
    public EditModeExplanationDialog()
    {
      InitializeComponent();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
