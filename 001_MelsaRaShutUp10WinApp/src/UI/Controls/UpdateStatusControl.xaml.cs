/*
 * Shows a dismissible banner saying an app update, a configuration update, or both are available,
 * and reports update failures in an error dialog. Callers pass each event to AddNotification,
 * which merges it with the current state and hands the result to UpdateNotification.
 * UpdateNotification is the only place that sets the banner text and visibility. Closing the
 * banner resets the state to None.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.ShutUp10.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;

using static MelsaRa.ShutUp10.WinApp.UI.Controls.UpdateStatusControl;

namespace MelsaRa.ShutUp10.WinApp.UI.Controls
{
    public partial class UpdateStatusControl : UserControl
    {
        public enum Notification
        {
            None,
            AppUpdated,
            ConfigUpdated,
            AppAndConfigUpdated,
            AppUpdateFailed,
            ConfigUpdateFailed
        }

        /// <summary>
        /// Both failure kinds share this flag, so at most one error dialog appears per control
        /// instance, even if the app and config updates both fail.
        /// </summary>
        private bool UpdateErrorAlreadyShown = false;

        private Notification CurrentNotification = Notification.None;

        public UpdateStatusControl()
        {
            this.InitializeComponent();
        }

        public void AddNotification(Notification notificationToAdd)
        {
            // Failures only raise a dialog and leave CurrentNotification and the banner unchanged.
            if (notificationToAdd == Notification.AppUpdateFailed)
            {
                if (UpdateErrorAlreadyShown == false)
                {
                    UpdateErrorAlreadyShown = true;
                    MessageBoxEx.Show(Properties.Resources.Msg_App_AppUpdateFailed, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, false);
                }                
            }
            else if (notificationToAdd == Notification.ConfigUpdateFailed)
            {
                if (UpdateErrorAlreadyShown == false)
                {
                    UpdateErrorAlreadyShown = true;
                    MessageBoxEx.Show(Properties.Resources.Msg_App_ConfigUpdateFailed, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, false);
                }                
            }
            else if (notificationToAdd == Notification.AppUpdated && CurrentNotification == Notification.ConfigUpdated)
            {
                // An app update arriving while a config update is shown, or the reverse below,
                // merges into the combined message.
                UpdateNotification(Notification.AppAndConfigUpdated);
            }
            else if (notificationToAdd == Notification.ConfigUpdated && CurrentNotification == Notification.AppUpdated)
            {
                UpdateNotification(Notification.AppAndConfigUpdated);
            }
            else
            {
                // Once the state is combined, later events are ignored until the banner is closed.
                // Otherwise the new value replaces the old one, and None hides the banner.
                if (CurrentNotification != Notification.AppAndConfigUpdated)
                {
                    UpdateNotification(notificationToAdd);
                }
            }
        }

        private void UpdateNotification(Notification notification)
        {
            this.CurrentNotification = notification;

            switch (CurrentNotification)
            {
                case Notification.None:
                    UpdateStatusText.Text = string.Empty;
                    break;
                case Notification.AppUpdated:
                    UpdateStatusText.Text = Properties.Resources.UpdateStatusControl_AppUpdateAvailable;
                    break;
                case Notification.ConfigUpdated:
                    UpdateStatusText.Text = Properties.Resources.UpdateStatusControl_ConfigUpdateAvailable;
                    break;
                case Notification.AppAndConfigUpdated:
                    UpdateStatusText.Text = Properties.Resources.UpdateStatusControl_AppAndConfigUpdateAvailable;
                    break;                
            }

            // Any non-None state shows the control, and None collapses it so it takes no layout
            // space.
            this.Visibility = CurrentNotification != Notification.None ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Resetting to None lets a later event show the banner again, even after the combined
            // state.
            UpdateNotification(Notification.None);
        }
    }
}
