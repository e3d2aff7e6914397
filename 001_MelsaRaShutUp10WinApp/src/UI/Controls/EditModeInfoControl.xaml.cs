/*
 * Banner shown only in deferred mode that displays the number of pending changes and passes Apply
 * and Clear clicks on to its owner through events. Refresh sets visibility, text and button state
 * in one call.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.WinApp.UI.Controls
{
    public partial class EditModeInfoControl : UserControl
    {
        public event EventHandler ApplyClicked;
        public event EventHandler ClearClicked;

        public EditModeInfoControl()
        {
            this.InitializeComponent();
        }

        public void Refresh(bool isDeferredMode, int count)
        {
            // Collapsed frees the banner's layout space outside deferred mode.
            this.Visibility = isDeferredMode ? Visibility.Visible : Visibility.Collapsed;
            // A count of 0 leaves the text empty and disables both buttons; 4 fills the format
            // string with 4.
            this.CountText.Text = count > 0 ? string.Format(Properties.Resources.EditMode_Banner_ChangesCount, count) : string.Empty;
            this.ApplyButton.IsEnabled = count > 0;
            this.ClearButton.IsEnabled = count > 0;
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyClicked?.Invoke(this, EventArgs.Empty);
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ClearClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
