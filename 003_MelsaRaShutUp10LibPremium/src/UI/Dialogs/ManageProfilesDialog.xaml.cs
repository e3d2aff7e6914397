/*
 * Fills a list box with every non-temporary profile the manager returns, built-in ones included,
 * and keeps the detail fields and button states matched to the selection through UpdateDetails.
 * Each button handler reads the selected profile, makes one call on the profile manager, and on
 * success rebuilds the list through LoadProfiles. The rebuild keeps the affected profile selected
 * where it is still listed. Built-in profiles are detected by IsReadOnly; both the button states
 * and the rename and delete handlers check it. Export and import go through file dialogs filtered
 * to the profile file extension.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.Configuration;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs;

/// <summary>
/// Lists the built-in and stored profiles and applies, renames, deletes, exports and imports them
/// through the <see cref="CustomProfileManager"/>. Built-in profiles can be applied and exported only.
/// </summary>
public partial class ManageProfilesDialog : Window
{
    /// <summary>
    /// Serves as the dialogs' default extension, fills the file filter and is appended to the
    /// suggested export name, so a profile named "Work" is offered as "Work.pcfg".
    /// </summary>
    private const string ProfileFileExtension = ".pcfg";

    private readonly CustomProfileManager _profileManager;
    private readonly SettingCollection _settingCollection;

    public ManageProfilesDialog(CustomProfileManager profileManager, SettingCollection settingCollection)
    {
        _profileManager = profileManager ?? throw new ArgumentNullException(nameof(profileManager));
        _settingCollection = settingCollection ?? throw new ArgumentNullException(nameof(settingCollection));

        InitializeComponent();
        // Passing null selects the first profile; with an empty list nothing is selected and
        // UpdateDetails disables Apply, Export, Rename and Delete.
        LoadProfiles(null);
    }

    private CustomProfile? SelectedProfile => ProfilesListBox.SelectedItem as CustomProfile;

    /// <summary>
    /// Either test alone makes a profile read-only, so a profile whose ID is a default profile ID
    /// stays protected even when its IsDefault flag is false.
    /// </summary>
    private bool IsReadOnly(CustomProfile profile) => profile.IsDefault || DefaultProfileProvider.IsDefaultProfileId(profile.Id);

    private void LoadProfiles(string? selectId)
    {
        var profiles = _profileManager.GetAllProfilesIncludingDefaults(_settingCollection).Where(p => !p.IsTemporary).ToList();
        ProfilesListBox.ItemsSource = profiles;
        // Falls back to the first profile when selectId is null or no longer in the list, as after
        // a delete.
        ProfilesListBox.SelectedItem = profiles.FirstOrDefault(p => p.Id == selectId) ?? profiles.FirstOrDefault();
        UpdateDetails();
    }

    private void UpdateDetails()
    {
        var profile = SelectedProfile;
        // No selection is treated like a read-only profile so that Rename and Delete stay
        // disabled.
        bool readOnly = profile == null || IsReadOnly(profile);

        NameTextBox.Text = profile?.Name ?? string.Empty;
        NameTextBox.IsReadOnly = readOnly;
        NoteText.Text = profile?.Note ?? string.Empty;
        ModeText.Text = profile == null ? string.Empty
            : profile.ApplicationMode == ProfileApplicationMode.ReplaceAll
                ? Properties.Resources.ProfileApplicationMode_ReplaceAll_Title
                : Properties.Resources.ProfileApplicationMode_AddOnly_Title;
        ReadOnlyText.Visibility = profile != null && readOnly ? Visibility.Visible : Visibility.Collapsed;

        ApplyButton.IsEnabled = profile != null;
        ExportButton.IsEnabled = profile != null;
        RenameButton.IsEnabled = !readOnly;
        DeleteButton.IsEnabled = !readOnly;
    }

    private void ProfilesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDetails();

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        var profile = SelectedProfile;
        if (profile != null)
            PremiumGlobals.PremiumManager?.ApplyCustomProfileAsBaseline(profile.Id);
    }

    private void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        var profile = SelectedProfile;
        // The handler checks again rather than relying only on the button's enabled state.
        if (profile == null || IsReadOnly(profile))
            return;

        string newName = NameTextBox.Text.Trim();
        if (string.IsNullOrEmpty(newName))
        {
            MessageBoxEx.Show(Properties.Resources.CustomProfile_SaveProfile_Error_EmptyName, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The name is checked in its truncated form, together with the selected profile's ID.
        if (_profileManager.Profiles.NameExists(CustomProfile.TruncateName(newName), profile.Id))
        {
            MessageBoxEx.Show(Properties.Resources.CustomProfile_SaveProfile_Error_DuplicateName, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_profileManager.UpdateProfile(profile.Id, newName: newName))
        {
            // Reloading with the same ID keeps the renamed profile selected and shows its new name
            // in the list.
            LoadProfiles(profile.Id);
            MessageBoxEx.Show(Properties.Resources.CustomProfile_Rename_Success, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var profile = SelectedProfile;
        if (profile == null || IsReadOnly(profile))
            return;

        if (MessageBoxEx.Show(Properties.Resources.CustomProfile_Delete_Confirm, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        if (_profileManager.DeleteProfile(profile.Id))
        {
            // Only after a successful delete is the active-profile state cleared, and only if it
            // refers to this ID; the reload then selects the first remaining profile.
            PremiumGlobals.ActiveProfile?.ClearIfActive(profile.Id);
            LoadProfiles(null);
            MessageBoxEx.Show(Properties.Resources.CustomProfile_Delete_Success, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var profile = SelectedProfile;
        if (profile == null)
            return;

        var saveFileDialog = new SaveFileDialog
        {
            Title = Properties.Resources.CustomProfile_ExportProfile_DialogTitle,
            DefaultExt = ProfileFileExtension,
            Filter = string.Format(Properties.Resources.CustomProfile_ImportExport_FileFilter, ProfileFileExtension),
            FileName = profile.Name + ProfileFileExtension
        };

        if (saveFileDialog.ShowDialog(this) != true)
            return;

        // The setting collection is passed as well, as for the listing; the returned flag picks
        // both the message text and its icon.
        bool exported = _profileManager.ExportProfile(profile.Id, saveFileDialog.FileName, _settingCollection);
        MessageBoxEx.Show(exported ? Properties.Resources.CustomProfile_ExportProfile_Success : Properties.Resources.CustomProfile_ExportProfile_Error,
            Title, MessageBoxButton.OK, exported ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Title = Properties.Resources.CustomProfile_ImportProfile_DialogTitle,
            DefaultExt = ProfileFileExtension,
            Filter = string.Format(Properties.Resources.CustomProfile_ImportExport_FileFilter, ProfileFileExtension),
            Multiselect = false
        };

        if (openFileDialog.ShowDialog(this) != true)
            return;

        // A null result means the file could not be imported. On success the list is reloaded with
        // the imported profile selected, and the message shows its name and settings count.
        var importedProfile = _profileManager.ImportProfile(openFileDialog.FileName);
        if (importedProfile == null)
        {
            MessageBoxEx.Show(Properties.Resources.CustomProfile_ImportProfile_Error, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        LoadProfiles(importedProfile.Id);
        MessageBoxEx.Show(string.Format(Properties.Resources.CustomProfile_ImportProfile_Success, importedProfile.Name, importedProfile.SettingsCount),
            Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
