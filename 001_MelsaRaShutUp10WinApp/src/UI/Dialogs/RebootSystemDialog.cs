/*
 * Shows a centered modal reboot prompt whose result is true for Reboot and false for Cancel. It
 * can show a custom message and a do-not-ask-again checkbox.
 */
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.WinApp.Properties;
using MelsaRa.ShutUp10.WinApp.WinSys;
using System.Windows;

namespace MelsaRa.ShutUp10.WinApp.UI.Dialogs
{
    public partial class RebootSystemDialog : Window
    {
        public RebootSystemDialog(string customMessage = null, bool showDoNotAskAgain = false)
        {
            InitializeComponent();
            WindowEx.CenterScreen(this);

            // Null keeps the message defined in the dialog's markup.
            if (customMessage != null) MessageText.Text = customMessage;
            if (showDoNotAskAgain) DoNotShowAgain.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Does nothing once the user has opted out. Otherwise it shows the non-policy message with
        /// the checkbox and reboots on confirmation. It records the opt-out whether the user
        /// rebooted or cancelled.
        /// </summary>
        public static void ShowNonPolicyRebootDialogIfNeeded()
        {
            if (AppConfig.UserSettingsManager.DoNotShowNonPolicyRebootHint)
            {
                return;
            }

            RebootSystemDialog dlg = new(Properties.Resources.Application_Msg_SystemMustBeRebooted_NonPolicy, true);

            if (dlg.ShowDialog() == true)
            {
                ShutDown.Reboot();
            }

            if (dlg.DoNotShowAgain.IsChecked == true)
            {
                AppConfig.UserSettingsManager.DoNotShowNonPolicyRebootHint = true;
            }
        }

        private void Reboot_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
