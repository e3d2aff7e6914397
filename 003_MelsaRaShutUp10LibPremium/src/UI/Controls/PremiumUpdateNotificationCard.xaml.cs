using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Logic;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// Premium product update notification card.
    /// Shows an update notification with a changelog link when a newer
    /// version is available.
    /// </summary>
    public partial class PremiumUpdateNotificationCard : UserControl
    {
        private string? _version;
        private string? _announcedVersion;
        private bool _isMajorUpdate;

        /// <summary>
        /// Raised when the user dismisses the notification card.
        /// </summary>
        public event EventHandler? Dismissed;

        public PremiumUpdateNotificationCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Check update state and show notification if conditions are met.
        /// Returns true if notification was shown.
        /// </summary>
        public bool TryShow()
        {
            try
            {
                // A missing settings manager, settings object or update-check entry all mean no
                // card.
                var updateCheck = Globals.GlobalSettingsManager?.GlobalSettings?.UpdateCheck;
                if (updateCheck == null) return false;

                var newVersionAvailable = updateCheck._NewVersionAvailable;
                var lastSeenVersion = AppConfig.UserSettingsManager?.UserSettings?.LastSeenUpdateVersion;

                // Whether to show is decided from the current-product flag, the available version
                // and the last dismissed version.
                if (!UpdateNotificationLogic.ShouldShowNotification(
                        updateCheck.IsProductCurrent,
                        newVersionAvailable,
                        lastSeenVersion))
                    return false;

                // Paid product: use release version (not build code) in notification copy
                _version = Shared.Lib.Base.Config.Product.VersionString;
                // PersistDismissal saves the version compared above, not the text in the message.
                _announcedVersion = newVersionAvailable;
                _isMajorUpdate = updateCheck.IsMajorUpdate;

                // Both fields must be set first because ShowNotification reads them.
                ShowNotification();
                return true;
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("UpdateNotificationCard.TryShow failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Display the notification with version-specific content
        /// </summary>
        private void ShowNotification()
        {
            // The version is XML-escaped before formatting, and null becomes an empty string, so
            // the format always gets a string.
            var safeVersion = SecurityElement.Escape(_version ?? string.Empty) ?? string.Empty;
            if (_isMajorUpdate)
            {
                NotificationTitle.Text = Properties.Resources.UpdateNotification_Title_Upgrade;
                NotificationMessage.Text = string.Format(
                    Properties.Resources.UpdateNotification_Message_Upgrade, safeVersion);
            }
            else
            {
                NotificationTitle.Text = Properties.Resources.UpdateNotification_Title_Update;
                NotificationMessage.Text = string.Format(
                    Properties.Resources.UpdateNotification_Message_Update, safeVersion);
            }

            // Show the component
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Handle dismiss button click
        /// </summary>
        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            // Hides before saving so the card closes even if saving fails. Dismissed is raised
            // after the save attempt either way.
            this.Visibility = Visibility.Collapsed;
            PersistDismissal();
            Dismissed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handle changelog link click
        /// </summary>
        private void ChangelogLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure to open the changelog is only logged, and the card stays as it is.
                Engine.Config.SharedGlobals.OpenChangeLog();
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("UpdateNotificationCard: Failed to open changelog link: " + ex.Message);
            }
        }

        /// <summary>
        /// Persist the dismissed version so the notification won't reappear
        /// </summary>
        private void PersistDismissal()
        {
            try
            {
                var userSettingsManager = AppConfig.UserSettingsManager;
                // Without loaded user settings nothing is saved, so the card can appear again on a
                // later check.
                if (userSettingsManager?.UserSettings == null) return;

                userSettingsManager.UserSettings.LastSeenUpdateVersion = _announcedVersion;
                userSettingsManager.Save();
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("UpdateNotificationCard: Failed to persist dismissal: " + ex.Message);
            }
        }
    }
}
