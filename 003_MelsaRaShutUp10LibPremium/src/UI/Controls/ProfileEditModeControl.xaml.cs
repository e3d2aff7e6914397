/*
 * Runs the edit-mode panel over the shared setting collection. While deferred mode is on, changes
 * are counted, and this control lets the user apply, discard or save them as a custom profile.
 * Each handler reads Globals.SettingCollection and returns at once if it is null. After the buffer
 * changes, UpdateEditModeUI resyncs the toggle, the actions panel and the premium manager's count.
 * The callback given to Init then lets the host refresh.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    public partial class ProfileEditModeControl : UserControl
    {
        /// <summary>
        /// Set by Init and null until then, so every ?.Invoke below does nothing before Init is
        /// called.
        /// </summary>
        private System.Action? _refreshCallback;

        /// <summary>
        /// Read from the global on each access, so a manager registered later is picked up. While
        /// it is null, Save As does nothing.
        /// </summary>
        private Configuration.CustomProfileManager? _profileManager =>
            PremiumGlobals.CustomProfileManager;

        public ProfileEditModeControl()
        {
            InitializeComponent();
            // Syncing on Loaded makes the toggle match the collection's current mode when the
            // control first appears.
            Loaded += ProfileEditModeControl_Loaded;
        }

        private void ProfileEditModeControl_Loaded(object sender, RoutedEventArgs e) => UpdateEditModeUI();

        public void Init(System.Action refreshCallback) => _refreshCallback = refreshCallback;

        // -----------------------------------------------------------------------
        // UI update
        // -----------------------------------------------------------------------
        public void UpdateEditModeUI()
        {
            // Without a collection the control keeps its XAML state.
            if (Globals.SettingCollection == null) return;

            bool isActive      = Globals.SettingCollection.IsDeferredMode;
            int  changesCount  = Globals.SettingCollection.DeferredChangesCount;

            ProfileEditModeSection.Visibility = Visibility.Visible;
            ToggleEditModeButton.IsChecked = isActive;

            EditModeActionsPanel.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            // The panel is visible whenever the mode is on but is enabled only with at least one
            // change. For example, active with 0 changes gives a visible but disabled panel.
            EditModeActionsPanel.IsEnabled  = isActive && changesCount > 0;

            // The same count goes to the premium manager, if one exists, on every UI update.
            PremiumGlobals.PremiumManager?.UpdateBufferedCount(changesCount);
        }

        // -----------------------------------------------------------------------
        // Toggle Edit Mode
        // -----------------------------------------------------------------------
        private void ToggleEditModeButton_Click(object sender, RoutedEventArgs e)
        {
            if (Globals.SettingCollection == null) return;

            if (Globals.SettingCollection.IsDeferredMode)
            {
                // Leaving edit mode with pending changes asks the user to apply (Yes), discard
                // (No) or stay (Cancel). With no changes the mode is simply turned off.
                if (Globals.SettingCollection.DeferredChangesCount > 0)
                {
                    var deferralResult = MessageBoxEx.Show(
                        string.Format(Properties.Resources.CustomProfile_ApplyChanges_Confirm,
                                      Globals.SettingCollection.DeferredChangesCount),
                        Properties.Resources.CustomProfile_ApplyChanges_Title,
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    if (deferralResult == MessageBoxResult.Yes)
                    {
                        // Only an explicit false aborts. With no premium manager, null == false is
                        // false, so applying goes ahead. Aborting leaves the mode on and the
                        // changes kept.
                        if (PremiumGlobals.PremiumManager?.AskUserToCreateSystemRestorePoint() == false)
                            return;
                        // The wait cursor is disposed when the apply call ends, even if it throws.
                        using (new WaitCursor())
                            Globals.SettingCollection.ApplyBufferedChanges();
                        _refreshCallback?.Invoke();
                    }
                    else if (deferralResult == MessageBoxResult.No)
                    {
                        Globals.SettingCollection.ClearBufferedChanges();
                        _refreshCallback?.Invoke();
                    }
                    else
                    {
                        // On Cancel, edit mode stays on, and this refresh sets IsChecked back to
                        // true to match.
                        UpdateEditModeUI();
                        return;
                    }
                }
                // Reached after Yes or No, or when nothing was buffered.
                Globals.SettingCollection.IsDeferredMode = false;
            }
            else
            {
                // The global hook, if set, runs before deferred mode is switched on.
                Globals.OnEditModeFirstActivation?.Invoke();
                Globals.SettingCollection.IsDeferredMode = true;
            }

            UpdateEditModeUI();
        }

        // -----------------------------------------------------------------------
        // Save As Profile
        // -----------------------------------------------------------------------
        private void SaveAsProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (_profileManager == null || Globals.SettingCollection == null) return;

            // Saving needs at least one buffered change. Otherwise the user is told and no dialog
            // opens.
            if (Globals.SettingCollection.DeferredChangesCount == 0)
            {
                MessageBoxEx.Show(
                    Properties.Resources.CustomProfile_SaveProfile_Error_NoChanges,
                    Properties.Resources.CustomProfile_SaveProfile_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The dialog's owner is the window holding the clicked element, or none if the source
            // isn't a FrameworkElement.
            var dialog = new CreateProfileDialog(_profileManager, Globals.SettingCollection)
            {
                Owner = e.Source is FrameworkElement source ? Window.GetWindow(source) : null
            };

            // Success needs both a true dialog result and a created profile. The message uses the
            // replace or save text, filled with the profile's name and settings count.
            if (dialog.ShowDialog() == true && dialog.CreatedProfile != null)
            {
                MessageBoxEx.Show(
                    string.Format(dialog.ReplacedExistingProfile
                                      ? Properties.Resources.CustomProfile_Replace_Success
                                      : Properties.Resources.CustomProfile_SaveProfile_Success,
                                  dialog.CreatedProfile.Name,
                                  dialog.CreatedProfile.SettingsCount),
                    Properties.Resources.CustomProfile_SaveProfile_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Once saved, the buffered changes are discarded rather than applied, and then the
                // control and the host are refreshed.
                Globals.SettingCollection.ClearBufferedChanges();
                UpdateEditModeUI();
                _refreshCallback?.Invoke();
            }
        }

        // -----------------------------------------------------------------------
        // Apply
        // -----------------------------------------------------------------------
        private void ApplyBufferedChangesButton_Click(object sender, RoutedEventArgs e)
        {
            if (Globals.SettingCollection == null) return;

            // The count read here is reused in both the confirmation and success messages, so each
            // reports the number buffered before applying.
            int changesCount = Globals.SettingCollection.DeferredChangesCount;
            if (changesCount == 0)
            {
                MessageBoxEx.Show(
                    Properties.Resources.CustomProfile_SaveProfile_Error_NoChanges,
                    Properties.Resources.CustomProfile_ApplyChanges_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var result = MessageBoxEx.Show(
                string.Format(Properties.Resources.CustomProfile_ApplyChanges_Confirm, changesCount),
                Properties.Resources.CustomProfile_ApplyChanges_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Same rule as in the toggle handler: only false cancels, even after the user has
                // already answered Yes.
                if (PremiumGlobals.PremiumManager?.AskUserToCreateSystemRestorePoint() == false)
                    return;

                using (new WaitCursor())
                    Globals.SettingCollection.ApplyBufferedChanges();

                MessageBoxEx.Show(
                    string.Format(Properties.Resources.CustomProfile_ApplyChanges_Success, changesCount),
                    Properties.Resources.CustomProfile_ApplyChanges_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Unlike Save As and Clear, this path does not call UpdateEditModeUI itself. Only
                // the host callback runs.
                _refreshCallback?.Invoke();
            }
        }

        // -----------------------------------------------------------------------
        // Clear
        // -----------------------------------------------------------------------
        private void ClearBufferedChangesButton_Click(object sender, RoutedEventArgs e)
        {
            if (Globals.SettingCollection == null) return;

            int changesCount = Globals.SettingCollection.DeferredChangesCount;
            // With nothing buffered, Clear returns silently, whereas Apply shows a message.
            if (changesCount == 0) return;

            var result = MessageBoxEx.Show(
                string.Format(Properties.Resources.CustomProfile_ClearChanges_Confirm, changesCount),
                Properties.Resources.CustomProfile_ClearChanges_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                Globals.SettingCollection.ClearBufferedChanges();
                UpdateEditModeUI();
                _refreshCallback?.Invoke();
            }
        }
    }
}
