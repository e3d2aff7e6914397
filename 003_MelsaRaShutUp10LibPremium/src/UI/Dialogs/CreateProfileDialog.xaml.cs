/*
 * Builds a new custom profile, or overwrites a replaceable one, from one of three sources:
 * buffered (deferred) setting changes, the current settings, or a copy of an existing profile. The
 * constructor fills the profile list and hides source cards that have nothing to offer. Each name
 * edit re-validates the text and enables or disables Save. Save either confirms and overwrites a
 * replaceable profile or creates a new one through the checked source. On success it sets
 * CreatedProfile and ReplacedExistingProfile before closing with a true DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Configuration;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs;

/// <summary>
/// Dialog to create a new profile with three options: use buffered changes, 
/// use current settings, or duplicate an existing profile
/// </summary>
public partial class CreateProfileDialog : Window
{
    private readonly CustomProfileManager _profileManager;
    /// <summary>
    /// Supplies both the deferred-change count used to show or hide the buffered card and the
    /// entries that end up in the profile.
    /// </summary>
    private readonly Engine.Logic.SettingCollection _settingCollection;

    /// <summary>
    /// Gets the profile created or selected by this dialog.
    /// </summary>
    public CustomProfile? CreatedProfile { get; private set; }

    /// <summary>
    /// True when the dialog replaced an existing profile. Created profiles remain false.
    /// </summary>
    public bool ReplacedExistingProfile { get; private set; }

    public CreateProfileDialog(CustomProfileManager profileManager, Engine.Logic.SettingCollection settingCollection)
    {
        _profileManager = profileManager ?? throw new ArgumentNullException(nameof(profileManager));
        _settingCollection = settingCollection ?? throw new ArgumentNullException(nameof(settingCollection));

        InitializeComponent();

        // Runs after InitializeComponent because the named controls are only assigned there.
        LoadExistingProfiles();
        ConfigureSourceSelection();
    }

    /// <summary>
    /// Loads existing profiles into the combo box
    /// </summary>
    private void LoadExistingProfiles()
    {
        var profiles = _profileManager.GetAllProfiles();
        ExistingProfileComboBox.ItemsSource = profiles;
        if (profiles.Count > 0)
        {
            // Pre-selects the first profile so the duplicate source has a default; with no
            // profiles nothing is selected, and the duplicate card is hidden anyway.
            ExistingProfileComboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Configures source selection: hide buffered changes if there are none, hide duplicate if no profiles
    /// </summary>
    private void ConfigureSourceSelection()
    {
        // For example, with 3 deferred changes the card description is the formatted count
        // resource with 3 filled in.
        var hasChanges = _settingCollection.DeferredChangesCount > 0;
        var hasProfiles = _profileManager.GetAllProfiles().Count > 0;

        if (hasChanges)
        {
            BufferedChangesCardDesc.Text = string.Format(
                Properties.Resources.CustomProfile_BufferedChanges_Count,
                _settingCollection.DeferredChangesCount
            );
        }
        else
        {
            // Hide the card when there are no buffered changes
            BufferedChangesCard.IsEnabled = false;
            BufferedChangesCard.Visibility = Visibility.Collapsed;
        }

        // Duplicating needs at least one source profile, so the card is hidden and disabled when
        // the list is empty.
        if (!hasProfiles)
        {
            DuplicateExistingCard.IsEnabled = false;
            DuplicateExistingCard.Visibility = Visibility.Collapsed;
        }

        // Current settings is the default because it is the only source card that is never hidden.
        CurrentSettingsCard.IsChecked = true;
    }

    private void ProfileNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Trims before checking, so "   " counts as empty: the Text length of 3 is above 0 and the
        // required-name error shows. An empty box just hides the message. Save is disabled in both
        // cases.
        var name = ProfileNameTextBox.Text?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(name))
        {
            if (ProfileNameTextBox.Text?.Length > 0)
            {
                ShowNameValidation(Properties.Resources.CustomProfile_CreateProfile_NameRequired);
            }
            else
            {
                HideNameValidation();
            }
            SaveButton.IsEnabled = false;
            return;
        }

        // Checked before NameExists, so a name matching a replaceable profile gets a neutral hint
        // and an enabled Save instead of the duplicate error.
        var replaceableProfile = _profileManager.FindReplaceableProfileByName(name);
        if (replaceableProfile != null)
        {
            ShowNameHint(Properties.Resources.CustomProfile_CreateProfile_NameReplaces);
            SaveButton.IsEnabled = true;
        }
        else if (_profileManager.Profiles.NameExists(name))
        {
            ShowNameValidation(Properties.Resources.CustomProfile_CreateProfile_NameDuplicate);
            SaveButton.IsEnabled = false;
        }
        else
        {
            HideNameValidation();
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowNameValidation(string message)
    {
        NameValidationMessage.Text = message;
        // A dynamic resource reference keeps the message colour in step with theme changes, while
        // the border below takes a one-time brush lookup.
        NameValidationMessage.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ValidationErrorBrush");
        NameValidationMessage.Visibility = Visibility.Visible;
        ProfileNameTextBox.BorderBrush = (System.Windows.Media.Brush)FindResource("ValidationErrorBrush");
    }

    private void ShowNameHint(string message)
    {
        NameValidationMessage.Text = message;
        // Clearing the local foreground drops the error colour an earlier validation set, so the
        // hint renders in the default style.
        NameValidationMessage.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
        NameValidationMessage.Visibility = Visibility.Visible;
        // Removes any red border left from a previous error state.
        ProfileNameTextBox.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
    }

    private void HideNameValidation()
    {
        NameValidationMessage.Visibility = Visibility.Collapsed;
        ProfileNameTextBox.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Validation is repeated here rather than trusting the enabled state of Save, so the same
        // name rules hold at the moment of saving.
        var name = ProfileNameTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowNameValidation(Properties.Resources.CustomProfile_CreateProfile_NameRequired);
            ProfileNameTextBox.Focus();
            return;
        }

        var profileToReplace = _profileManager.FindReplaceableProfileByName(name);
        if (profileToReplace == null && _profileManager.Profiles.NameExists(name))
        {
            ShowNameValidation(Properties.Resources.CustomProfile_CreateProfile_NameDuplicate);
            ProfileNameTextBox.Focus();
            return;
        }

        var note = ProfileNoteTextBox.Text?.Trim() ?? string.Empty;
        // Only an explicitly checked add-only card gives ApplyCurrentStateWithoutReset. Unchecked
        // or indeterminate falls back to RestoreProfileState.
        var applicationMode = AddOnlyCard.IsChecked == true
            ? ProfileApplicationMode.ApplyCurrentStateWithoutReset
            : ProfileApplicationMode.RestoreProfileState;

        // Replacing an existing profile skips the source-selection logic below.
        if (profileToReplace != null)
        {
            ReplaceExistingProfile(profileToReplace, note, applicationMode);
            return;
        }

        // Buffered changes take priority over duplicating, and current settings is the fallback
        // when neither card is checked.
        if (BufferedChangesCard.IsChecked == true)
        {
            CreatedProfile = CreateFromBufferedChanges(name, note, applicationMode);
        }
        else if (DuplicateExistingCard.IsChecked == true)
        {
            CreatedProfile = DuplicateExistingProfile(name, note, applicationMode);
        }
        else
        {
            CreatedProfile = CreateFromCurrentSettings(name, note, applicationMode);
        }

        // A null result leaves the dialog open so the user can adjust the input and try again.
        if (CreatedProfile != null)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            // Replace fills only the literal "{0}" placeholder, so other braces in the resource
            // text cannot raise a FormatException as string.Format would.
            MessageBoxEx.Show(
                Properties.Resources.CustomProfile_Apply_Error.Replace("{0}", name),
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    /// <summary>
    /// Takes its new entries from whichever source card is checked, then asks for confirmation
    /// before overwriting the profile in place. It keeps its Id, and null is passed for the name
    /// argument.
    /// </summary>
    private void ReplaceExistingProfile(CustomProfile profile, string note, ProfileApplicationMode applicationMode)
    {
        var entries = GetSelectedSourceEntries();
        if (entries == null)
        {
            return;
        }

        // For example, replacing a profile holding 12 settings with 5 buffered changes shows both
        // counts, so the user sees how much content changes.
        var result = MessageBoxEx.Show(
            string.Format(
                Properties.Resources.CustomProfile_Replace_Confirm,
                profile.Name,
                profile.SettingsCount,
                entries.Count
            ),
            Properties.Resources.CustomProfile_Replace_Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning
        );

        // Any answer other than Yes returns without touching the profile and keeps the dialog
        // open.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // An empty note is passed as null rather than as an empty string.
        if (_profileManager.UpdateProfile(profile.Id, null, string.IsNullOrEmpty(note) ? null : note, entries, applicationMode))
        {
            // The caller gets the same instance that was updated, and ReplacedExistingProfile
            // tells it this was an overwrite, not a creation.
            CreatedProfile = profile;
            ReplacedExistingProfile = true;
            DialogResult = true;
            Close();
        }
        else
        {
            MessageBoxEx.Show(
                Properties.Resources.CustomProfile_Apply_Error.Replace("{0}", profile.Name),
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    /// <summary>
    /// Returns the entries that the user has selected as source for a replacement
    /// (buffered changes, current settings, or another existing profile), or null when a message was already shown explaining the user what's wrong.
    /// </summary>
    private List<Engine.Logic.SettingCollection.SettingFileEntry>? GetSelectedSourceEntries()
    {
        // Mirrors the source priority in SaveButton_Click, so replacing and creating read from the
        // same card.
        if (BufferedChangesCard.IsChecked == true)
        {
            if (_settingCollection.DeferredChangesCount == 0)
            {
                MessageBoxEx.Show(
                    Properties.Resources.CustomProfile_SaveProfile_Error_NoChanges,
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return null;
            }

            // Shows the same no-changes warning as CreateFromBufferedChanges when the count is
            // zero.
            return _settingCollection.GetBufferedChanges();
        }

        if (DuplicateExistingCard.IsChecked == true)
        {
            // The as cast yields null both when nothing is selected and when the item is not a
            // CustomProfile.
            var source = ExistingProfileComboBox.SelectedItem as CustomProfile;
            if (source == null)
            {
                MessageBoxEx.Show(
                    Properties.Resources.CustomProfile_CreateProfile_Error_NoProfileSelected,
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return null;
            }

            return CustomProfileManager.GetProfileEntries(source);
        }

        // Current settings is the fallback when neither other card is checked, matching
        // CreateFromCurrentSettings.
        return CustomProfileManager.GetCurrentSettingEntries(_settingCollection);
    }

    /// <summary>
    /// Creates a profile from buffered changes
    /// </summary>
    private CustomProfile? CreateFromBufferedChanges(string name, string note, ProfileApplicationMode applicationMode)
    {
        // Refuses to build a profile from an empty buffer. It warns and returns null, which keeps
        // the dialog open.
        if (_settingCollection.DeferredChangesCount == 0)
        {
            MessageBoxEx.Show(
                Properties.Resources.CustomProfile_SaveProfile_Error_NoChanges,
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return null;
        }

        return _profileManager.CreateProfile(name, note, _settingCollection.GetBufferedChanges(), applicationMode);
    }

    /// <summary>
    /// Creates a profile from current settings
    /// </summary>
    private CustomProfile? CreateFromCurrentSettings(string name, string note, ProfileApplicationMode applicationMode)
    {
        // Passes the whole collection so the manager reads the current values itself.
        return _profileManager.CreateProfileFromCurrentSettings(name, note, _settingCollection, applicationMode);
    }

    /// <summary>
    /// Duplicates an existing profile
    /// </summary>
    private CustomProfile? DuplicateExistingProfile(string name, string note, ProfileApplicationMode applicationMode)
    {
        var sourceProfile = ExistingProfileComboBox.SelectedItem as CustomProfile;
        if (sourceProfile == null)
        {
            MessageBoxEx.Show(
                Properties.Resources.CustomProfile_CreateProfile_Error_NoProfileSelected,
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );
            return null;
        }

        // The copy is made by the source profile's Id and given the new name, note and application
        // mode.
        return _profileManager.DuplicateProfile(sourceProfile.Id, name, note, applicationMode);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to false reports cancellation to the code that opened the dialog
        // with ShowDialog.
        DialogResult = false;
        Close();
    }
}
