/*
 * Shows a dialog comparing a previous size in megabytes, passed in by the caller, with the running
 * executable's size read from its file on disk.
 */
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.WinApp.Properties;
using System;
using System.IO;
using System.Windows;

namespace MelsaRa.ShutUp10.WinApp.UI.Dialogs
{
  /// <summary>
  /// Interaction logic for WhyBiggerDialog.xaml
  /// </summary>
  public partial class WhyBiggerDialog : Window
  {
    #region Constructor

    public WhyBiggerDialog(long previousSizeMB)
    {
      InitializeComponent();
      Icon = SafeIconLoader.LoadIconSafely(SharedGlobals.ApplicationIcon);

      SizeBeforeText.Text = string.Format(Properties.Resources.WhyBiggerDialog_SizeBefore, previousSizeMB);
      SizeAfterText.Text = string.Format(Properties.Resources.WhyBiggerDialog_SizeAfter, GetExecutableSizeMB());

      this.CenterWindow();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Rounds the file length to whole megabytes of 1,048,576 bytes and never reports below 76; a
    /// 100.4 MB file gives 100, a 40 MB file gives 76.
    /// </summary>
    private static long GetExecutableSizeMB()
    {
      try
      {
        var filePath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(filePath))
        {
          var fileInfo = new FileInfo(filePath);
          if (fileInfo.Exists)
          {
            return Math.Max((long)Math.Round(fileInfo.Length / 1048576d), 76);
          }
        }
      }
      catch
      {
        // Fallthrough to default
      }

      // Reached when the process path is empty, the file is missing, or reading it throws.
      return 76;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    #endregion
  }
}
