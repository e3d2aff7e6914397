/*
 * Manages Edit Mode, in which setting changes are buffered in the shared setting collection
 * instead of being applied at once, along with the profile menus, tab switching, startup resource
 * loading and the setup of the extra tabs. The Edit Mode menu toggle, the Apply and Discard menu
 * entries and the two per-tab banners all lead to the same collection calls. After those calls,
 * the view models of both settings tabs are refreshed and UpdateDeferredModeUI brings the menu,
 * banners, premium manager and enforcement info back in line with the collection.
 * InitializeEditMenu has to run first, because it wires the banner events and the engine's UI
 * delegates. Tab selection changes drive the status bar counts and the filtered-view hint.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using MelsaRa.ShutUp10.Lib;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.WinApp.Properties;
using MelsaRa.ShutUp10.WinApp.Premium;
using MelsaRa.ShutUp10.WinApp.UI.Dialogs;
using MelsaRa.ShutUp10.WinApp.ViewModel;
using MelsaRa.ShutUp10.WinApp.WinSys;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.UI.ResDict._Full;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Logic;
using MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Controls;
using MelsaRa.ShutUp10.WinApp.UI.Controls;

namespace MelsaRa.ShutUp10.WinApp;

public partial class MainWindow : Window
{
    //--------------------------------------------------------------------------
    // Premium Event Handlers
    //--------------------------------------------------------------------------

    private void Menu_Profiles_SaveCurrentSettings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog needs both the profile manager and the setting collection. If either global
        // is still null, the click does nothing.
        if (PremiumGlobals.CustomProfileManager == null || Lib.Engine.Config.Globals.SettingCollection == null)
            return;

        var dialog = new CreateProfileDialog(PremiumGlobals.CustomProfileManager, Lib.Engine.Config.Globals.SettingCollection)
        {
            Owner = this
        };

        // Only a confirmed dialog that produced a profile leads on. Cancelling, or a null
        // CreatedProfile, leaves any buffered changes where they are.
        if (dialog.ShowDialog() == true && dialog.CreatedProfile != null)
        {
            // The message template depends on whether the dialog overwrote an existing profile.
            // Both templates receive the profile name and its settings count as format arguments.
            string message = string.Format(
                dialog.ReplacedExistingProfile ? Lib.Premium.Properties.Resources.CustomProfile_Replace_Success : Lib.Premium.Properties.Resources.CustomProfile_SaveProfile_Success,
                dialog.CreatedProfile.Name,
                dialog.CreatedProfile.SettingsCount);

            MessageBoxEx.Show(
                message,
                Lib.Premium.Properties.Resources.CustomProfile_SaveProfile_Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Clear buffered changes: user has saved, no need to apply them
            if (Lib.Engine.Config.Globals.SettingCollection.DeferredChangesCount > 0 &&
                Lib.Engine.Config.Globals.SettingCollection.IsDeferredMode)
            {
                // ClearBufferedChanges returns the ids it discarded. Both tabs' view model lists
                // re-read their buffered state for those ids, and the banners and menu header then
                // drop their count.
                var affectedIds = Lib.Engine.Config.Globals.SettingCollection.ClearBufferedChanges();
                SettingViewModelsCurrentUser.RefreshBufferedChangeProperties(affectedIds);
                SettingViewModelsLocalMachine.RefreshBufferedChangeProperties(affectedIds);
                UpdateDeferredModeUI();
            }
        }
    }
    
    //--------------------------------------------------------------------------
    // Functions
    //--------------------------------------------------------------------------
    public static void OnStartup()
    {
        // This runs statically, with no window instance. Rendering compatibility is ensured first.
        // Then, for each style dictionary, its color dictionary is merged into the application
        // resources ahead of its style dictionary.
        DesktopCompositionHelper.EnsureRenderingCompatibility();

        foreach (string styleDictionary in StyleDictionaries)
        {
            // Each load has its own empty catch. A dictionary that fails to load is skipped, while
            // the remaining colors and styles still get merged.
            try
            {
                // The colors path is requested with ThemeLoaded.None.
                ResourceDictionary colorScheme = new ResourceDictionary
                {
                    Source = new Uri(ResourceDictionaries.GetColorsPath(styleDictionary, ResourceDictionaries.ThemeLoaded.None), UriKind.Absolute)
                };
                Application.Current.Resources.MergedDictionaries.Add(colorScheme);
            }
            catch
            {
            }

            try
            {
                ResourceDictionary mergedStyle = new ResourceDictionary
                {
                    Source = new Uri(ResourceDictionaries.GetStylesPath(styleDictionary), UriKind.Absolute)
                };
                Application.Current.Resources.MergedDictionaries.Add(mergedStyle);
            }
            catch
            {
            }
        }
    }

    //--------------------------------------------------------------------------
    // Event Handlers
    //--------------------------------------------------------------------------

    #region Edit Mode Event Handlers

    /// <summary>
    /// Toggles Edit Mode (deferred changes). On enable: first-use explanation, updates UI.
    /// On disable: warns if buffered changes exist.
    /// </summary>
    private void Menu_Edit_ToggleEditMode_Click(object sender, RoutedEventArgs e)
    {
        if (Lib.Engine.Config.Globals.SettingCollection == null)
            return;
        // The check state is read as the requested mode: checked turns deferred mode on, unchecked
        // starts the switch-off path.
        if (Menu_Edit_ToggleEditMode.IsChecked)
        {
            // The modal explanation comes before the mode flag is set, so the hint is dealt with
            // before any change can be buffered.
            ShowEditModeExplanationIfNeeded();
            Lib.Engine.Config.Globals.SettingCollection.IsDeferredMode = true;
            UpdateDeferredModeUI();
        }
        else
        {
            // Leaving Edit Mode with pending changes needs a decision. Yes applies them, No
            // discards them, and any other result keeps Edit Mode on. With 3 buffered changes, for
            // example, the confirm text is formatted with 3.
            int bufferedCount = Lib.Engine.Config.Globals.SettingCollection.DeferredChangesCount;
            if (bufferedCount > 0)
            {
                var result = MessageBoxEx.Show(
                    string.Format(WinApp.Properties.Resources.EditMode_Disable_ConfirmMessage, bufferedCount),
                    WinApp.Properties.Resources.Menu_Edit_EnableEditMode,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Create System Restore Point before applying Buffered Changes
                    if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
                    {
                        // Declining the restore point aborts the whole switch-off. The check mark
                        // is put back so the menu matches the deferred mode that is still active.
                        Menu_Edit_ToggleEditMode.IsChecked = true;
                        return; // User cancelled restore point creation
                    }

                    // This path applies synchronously on the UI thread under a wait cursor.
                    // ApplyBufferedChanges() below instead uses Task.Run and the batch lock.
                    using (new WaitCursor())
                        Lib.Engine.Config.Globals.SettingCollection.ApplyBufferedChanges();

                    RefreshSettings(); // Refresh DataGrids to show new attribute values

                    // The premium manager rechecks profile state against the newly applied
                    // settings, and the overview tab is redrawn to match.
                    Lib.Premium.Config.PremiumGlobals.PremiumManager?.CheckProfileStateAfterSettingChange();
                    RefreshPremiumOverviewTab();
                }
                else if (result == MessageBoxResult.No)
                {
                    // Discarding refreshes only the affected ids in both tabs, then falls through
                    // to switching deferred mode off.
                    var affectedIds = Lib.Engine.Config.Globals.SettingCollection.ClearBufferedChanges();
                    SettingViewModelsCurrentUser.RefreshBufferedChangeProperties(affectedIds);
                    SettingViewModelsLocalMachine.RefreshBufferedChangeProperties(affectedIds);
                }
                else
                {
                    // The check mark is restored and both the buffer and deferred mode stay as
                    // they were.
                    Menu_Edit_ToggleEditMode.IsChecked = true;
                    return;
                }
            }

            // This is reached either with zero buffered changes or after the Yes or No branch has
            // handled the buffer.
            Lib.Engine.Config.Globals.SettingCollection.IsDeferredMode = false;
            UpdateDeferredModeUI();
        }
    }

    private void Menu_Edit_ApplyBufferedChanges_Click(object? sender, RoutedEventArgs? e)
    {
        ApplyBufferedChanges();
    }

    /// <summary>
    /// async void means an exception from the apply task is raised on the UI context, not passed to
    /// a caller. Each guard below returns without changing any state: batch lock, collection
    /// present, non-empty buffer, confirmation, restore point.
    /// </summary>
    private async void ApplyBufferedChanges()
    {
        // Another batch operation holds the lock, so this request is dropped rather than queued.
        if (_isBatchOperationRunning)
            return;
        if (Lib.Engine.Config.Globals.SettingCollection == null)
            return;

        int bufferedCount = Lib.Engine.Config.Globals.SettingCollection.DeferredChangesCount;
        if (bufferedCount == 0)
            return;

        string message = string.Format(WinApp.Properties.Resources.EditMode_Apply_ConfirmMessage, bufferedCount);

        var result = MessageBoxEx.Show(
            message,
            WinApp.Properties.Resources.Menu_Edit_ApplyBufferedChanges,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        // Create System Restore Point before applying Buffered Changes
        if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
            return; // User cancelled restore point creation

        // The lock is taken only after every prompt has passed, so a cancelled prompt never leaves
        // it held. The finally block releases it even if the apply throws, but the refresh steps
        // after it are then skipped.
        SetBatchLock(true);
        try
        {
            // The apply runs on a thread-pool thread so the window stays responsive. The await
            // resumes on the UI thread, which lets the refresh calls below touch controls. The
            // wait cursor lasts until the task completes.
            using (new WaitCursor())
                await Task.Run(() => Lib.Engine.Config.Globals.SettingCollection.ApplyBufferedChanges());
        }
        finally
        {
            SetBatchLock(false);
        }

        RefreshSettings(); // Refresh DataGrids to show new attribute values

        Lib.Premium.Config.PremiumGlobals.PremiumManager?.CheckProfileStateAfterSettingChange();
        RefreshPremiumOverviewTab();
        // This call comes last so the banners and header show the buffer count as it stands after
        // the apply.
        UpdateDeferredModeUI();
    }

    private void Menu_Edit_ClearBufferedChanges_Click(object? sender, RoutedEventArgs? e)
    {
        ClearBufferedChanges();
    }

    /// <summary>
    /// This does the same discard as the No branch of the toggle but leaves Edit Mode on. With zero
    /// buffered changes no prompt appears at all.
    /// </summary>
    private void ClearBufferedChanges()
    {
        if (Lib.Engine.Config.Globals.SettingCollection == null)
            return;

        int bufferedCount = Lib.Engine.Config.Globals.SettingCollection.DeferredChangesCount;
        if (bufferedCount == 0)
            return;

        string message = string.Format(WinApp.Properties.Resources.EditMode_Discard_ConfirmMessage, bufferedCount);

        var result = MessageBoxEx.Show(
            message,
            WinApp.Properties.Resources.Menu_Edit_ClearBufferedChanges,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            var affectedIds = Lib.Engine.Config.Globals.SettingCollection.ClearBufferedChanges();
            SettingViewModelsCurrentUser.RefreshBufferedChangeProperties(affectedIds);
            SettingViewModelsLocalMachine.RefreshBufferedChangeProperties(affectedIds);
            UpdateDeferredModeUI();
        }
    }

    /// <summary>
    /// Aktualisiert die UI nach Änderungen am Edit Mode oder der Anzahl der Buffered Changes.
    /// </summary>
    public void UpdateDeferredModeUI()
    {
        if (Lib.Engine.Config.Globals.SettingCollection == null)
            return;

        bool editMode = Lib.Engine.Config.Globals.SettingCollection.IsDeferredMode;
        // The count is forced to 0 whenever Edit Mode is off. For example, with editMode false and
        // 5 changes still reported, the banners receive Refresh(false, 0).
        int bufferedCount = editMode ? Lib.Engine.Config.Globals.SettingCollection.DeferredChangesCount : 0;

        // The check mark is synced to the collection's actual mode. This matters when the mode
        // changed without the menu, for example through the engine's OnDeferredModeUIUpdate
        // delegate.
        if (Menu_Edit_ToggleEditMode.IsChecked != editMode)
            Menu_Edit_ToggleEditMode.IsChecked = editMode;
        // Apply and Discard are enabled whenever Edit Mode is on, even with an empty buffer. Their
        // handlers then return early at zero.
        Menu_Edit_ApplyBufferedChanges.IsEnabled = editMode;
        Menu_Edit_ClearBufferedChanges.IsEnabled = editMode;

        // Update banners
        EditModeBannerCurrentUser.Refresh(editMode, bufferedCount);
        EditModeBannerLocalMachine.Refresh(editMode, bufferedCount);

        // Update Apply Changes header with count
        if (editMode && bufferedCount > 0)
        {
            // With 4 buffered changes, the header becomes the base text, a space, and
            // EditMode_Banner_ChangesCount formatted with 4.
            Menu_Edit_ApplyBufferedChanges.Header = WinApp.Properties.Resources.Menu_Edit_ApplyBufferedChanges +
                " " + string.Format(WinApp.Properties.Resources.EditMode_Banner_ChangesCount, bufferedCount);
        }
        else
        {
            Menu_Edit_ApplyBufferedChanges.Header = WinApp.Properties.Resources.Menu_Edit_ApplyBufferedChanges;
        }

        // The premium manager receives the same count as the banners, which is 0 outside Edit
        // Mode. Enforcement info is refreshed after that.
        Lib.Premium.Config.PremiumGlobals.PremiumManager?.UpdateBufferedCount(bufferedCount);
        RefreshEnforcementInfo();
    }

    /// <summary>
    /// Refreshes the buffered-change state of all setting view models for both tabs.
    /// </summary>
    private void RefreshAllBufferedChangeProperties()
    {
        // This refresh is parameterless and covers every view model of both tabs. The discard
        // paths instead pass a set of affected ids.
        foreach (SettingViewModel viewModel in SettingViewModelsCurrentUser)
            viewModel.RefreshBufferedChangeProperties();
        foreach (SettingViewModel viewModel in SettingViewModelsLocalMachine)
            viewModel.RefreshBufferedChangeProperties();
    }

    #endregion

    #region Premium Profile Menu Handlers

    /// <summary>
    /// Import a profile from a .pcfg file.
    /// </summary>
    private void Menu_Profiles_ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        if (PremiumGlobals.CustomProfileManager == null)
            return;

        // The dialog is limited to a single .pcfg file. The filter text is built by formatting the
        // resource with that extension.
        var openFileDialog = new OpenFileDialog
        {
            Title = Lib.Premium.Properties.Resources.CustomProfile_ImportProfile_DialogTitle,
            DefaultExt = ".pcfg",
            Filter = string.Format(Lib.Premium.Properties.Resources.CustomProfile_ImportExport_FileFilter, ".pcfg"),
            Multiselect = false
        };

        if (openFileDialog.ShowDialog() == true)
        {
            // A null result is the only failure signal here, and it leads to a generic error box
            // with no further detail.
            var importedProfile = PremiumGlobals.CustomProfileManager.ImportProfile(openFileDialog.FileName);
            if (importedProfile != null)
            {
                string message = string.Format(
                    Lib.Premium.Properties.Resources.CustomProfile_ImportProfile_Success,
                    importedProfile.Name,
                    importedProfile.SettingsCount);

                MessageBoxEx.Show(
                    message,
                    Lib.Premium.Properties.Resources.CustomProfile_ImportProfile_DialogTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBoxEx.Show(
                    Lib.Premium.Properties.Resources.CustomProfile_ImportProfile_Error,
                    Lib.Premium.Properties.Resources.CustomProfile_ImportProfile_DialogTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Export/Manage a profile - displays the profiles management window.
    /// </summary>
    private void Menu_Profiles_ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        if (PremiumGlobals.CustomProfileManager == null || Lib.Engine.Config.Globals.SettingCollection == null)
            return;

        var manageDialog = new ManageProfilesDialog(PremiumGlobals.CustomProfileManager, Lib.Engine.Config.Globals.SettingCollection)
        {
            Owner = this
        };

        // The dialog is modal. Settings and the overview tab are refreshed after it closes,
        // whatever its result.
        manageDialog.ShowDialog();

        // Refresh UI after dialog closes (profile may have been activated/deactivated).
        RefreshSettings();
        RefreshPremiumOverviewTab();
    }

    /// <summary>
    /// File menu import entry: forwards to the import settings handler.
    /// </summary>
    private void Menu_File_ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        Menu_File_ImportSettings_Click(sender, e);
    }

    /// <summary>
    /// File menu export entry: forwards to the export settings handler.
    /// </summary>
    private void Menu_File_ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        Menu_File_ExportSettings_Click(sender, e);
    }

    /// <summary>
    /// Make the Edit menu visible and wire up the EditModeInfoControl banners.
    /// </summary>
    private void InitializeEditMenu()
    {
        // Apply and Discard start disabled until UpdateDeferredModeUI enables them for Edit Mode.
        Menu_Edit.Visibility = System.Windows.Visibility.Visible;
        Menu_Edit_ApplyBufferedChanges.IsEnabled = false;
        Menu_Edit_ClearBufferedChanges.IsEnabled = false;
        // Two banners (one per Settings tab) — same event wiring for both.
        EditModeBannerCurrentUser.ApplyClicked  += (_, _) => ApplyBufferedChanges();
        // Both banners are wired to the same handlers, so a click on either tab's banner acts on
        // the one shared buffer.
        EditModeBannerCurrentUser.ClearClicked  += (_, _) => ClearBufferedChanges();
        EditModeBannerLocalMachine.ApplyClicked += (_, _) => ApplyBufferedChanges();
        EditModeBannerLocalMachine.ClearClicked += (_, _) => ClearBufferedChanges();
        // These hooks are plain assignments rather than +=, so they replace any earlier delegate.
        // The engine uses them to ask for a UI resync and for the first-use hint.
        Lib.Engine.Config.Globals.OnDeferredModeUIUpdate = () => UpdateDeferredModeUI();
        Lib.Engine.Config.Globals.OnEditModeFirstActivation = () => ShowEditModeExplanationIfNeeded();
    }

    private void ShowEditModeExplanationIfNeeded()
    {
        // This method is called both from the menu toggle and from the engine's first-activation
        // hook. Once the flag is saved, both paths skip the dialog.
        if (AppConfig.UserSettingsManager.UserSettings.DoNotShowEditModeHint)
            return;

        var dialog = new UI.Dialogs.EditModeExplanationDialog { Owner = this };
        dialog.ShowDialog();

        // IsChecked is a bool?, so a null or unchecked box is not taken as an opt-out and nothing
        // is saved.
        if (dialog.DoNotShowAgain.IsChecked == true)
        {
            AppConfig.UserSettingsManager.UserSettings.DoNotShowEditModeHint = true;
            AppConfig.UserSettingsManager.Save();
        }
    }

    /// <summary>
    /// Show the Profiles menu if the Profiles feature flag is enabled; always hide the Manage and Save entries.
    /// </summary>
    private void InitializeProfilesMenu()
    {
        if (AppConfig.ProfilesEnabled)
        {
            // Make the Profiles menu visible
            Menu_Profiles.Visibility = System.Windows.Visibility.Visible;

            // Make the Import and Export entries of the Profiles menu visible
            Menu_Profiles_ImportProfile.Visibility = System.Windows.Visibility.Visible;
            Menu_Profiles_ExportProfile.Visibility = System.Windows.Visibility.Visible;

            // Hide the File > Import/Export Settings menu items
            Menu_File_ImportSettings.Visibility = System.Windows.Visibility.Collapsed;
            Menu_File_ExportSettings.Visibility = System.Windows.Visibility.Collapsed;
        }

        // These two entries are collapsed whatever the flag is; the premium integration, set up
        // right after this in Window_Loaded, shows them again.
        Menu_Profiles_ManageProfiles.Visibility = System.Windows.Visibility.Collapsed;
        Menu_Profiles_SaveCurrentSettings.Visibility = System.Windows.Visibility.Collapsed;
    }

    #endregion

    #region MIREVIK Functions

    private void Init_RecallTerminator()
    {
        // All callbacks are assigned before the control is created and added to the grid, so they
        // are already in place while it is built.
        RecallTerminator.Lib.UI.Logic.AppPackageList.IsAdministratorCallback = () => SharedConfig.IsAdministrator;
        ShutUp10Control.IsServiceAvailableCallback = () => Globals.IsServiceAvailable;
        // A setting counts as blocked by Windows when BlockedSettingsTracker finds an entry for
        // its id under the current OS build text. The null-conditional chain hands over null when
        // no global settings are loaded.
        ShutUp10Control.IsSettingBlockedByWindowsCallback = settingId => BlockedSettingsTracker.FindEntry(
            Globals.GlobalSettingsManager?.GlobalSettings?.BlockedSettings, settingId, SystemInfo.OSBuildText) != null;
        ShutUp10Control.OnSettingsChangedCallback = () => Lib.Premium.Config.PremiumGlobals.PremiumManager?.CheckProfileStateAfterSettingChange();
        AppBusterControl.IsServiceAvailableCallback = () => Globals.IsServiceAvailable;
        AppBusterControl.UninstallCopilotAppsViaServiceCallback = () => GlobalServiceManager.UninstallCopilotApps();
        SafeEraseControl.IsServiceAvailableCallback = () => Globals.IsServiceAvailable;
        SafeEraseControl.SafeEraseViaServiceCallback = () => GlobalServiceManager.SafeEraseUserFolders();
        SafeEraseControl.DetectRecallFoldersViaServiceCallback = () => GlobalServiceManager.DetectRecallFolders();
        RecallTerminator.Lib.UI.Logic.AppBuster.OpenPoweredByLinkCallback = () => GoID.OpenGoID(802);
        RecallTerminator.Lib.UI.Logic.SafeErase.OpenPoweredByLinkCallback = () => GoID.OpenGoID(803);

        RecallTerminatorControl = new RecallTerminatorControl(Globals.SettingCollection)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch
        };
        RecallTerminatorGrid.Children.Add(RecallTerminatorControl);

        // The tab is made visible and enabled only after its control is in the grid.
        TabItem_RecallTerminator.Visibility  = System.Windows.Visibility.Visible;
        TabItem_RecallTerminator.IsEnabled = true;
    }

    private void Init_Scope()
    {
        // Init_Scope and Update_Scope both end in UpdateTabHeader, so setup and later scope
        // changes run the same code.
        Update_Scope();
    }

    private void Update_Scope()
    {
        UpdateTabHeader();
    }

    private void UpdateTabHeader()
    {
        int visibleItems = 0;
        // Counts are computed only for the two settings tabs. With CurrentUser selected, 12
        // visible rows and 200 settings, the status bar gets SetVisibleItems(12, 200). Other tabs
        // get 0 and 0 and an empty filter hint.
        if (TabItem_CurrentUser.IsSelected || TabItem_LocalMachine.IsSelected)
        {
            visibleItems = TabItem_CurrentUser.IsSelected ? SettingsDataGridCurrentUser.ItemsCount : SettingsDataGridLocalMachine.ItemsCount;
            // The null-forgiving operator relies on SettingCollection being set whenever a
            // settings tab is selected.
            StatusBarControl.SetVisibleItems(visibleItems, Globals.SettingCollection!.Count);

            UpdateFilteredViewIndicator();
        }
        else
        {
            StatusBarControl.SetVisibleItems(0, 0);
            FilterControlOverview.InformationalText = string.Empty;
        }
    }

    /// <summary>
    /// Update the filter information in the title bar based on the current filter status.
    /// </summary>
    private void UpdateFilteredViewIndicator()
    {
        // The hint appears only while a difference view is active or the text filter is non-empty.
        bool hasDifferenceView = SettingsDataGridControl.DifferenceViewSettingIds != null;
        bool hasStringFilter = !string.IsNullOrEmpty(Filter);

        if (!hasDifferenceView && !hasStringFilter)
        {
            FilterControlOverview.InformationalText = string.Empty;
            return;
        }

        // The hint also points to matches in the other settings tab. If LocalMachine is selected
        // and the CurrentUser grid holds 7 rows, the text gets " – " plus
        // StatusBar_FilteredView_OtherTab formatted with 7 and Tab_CurrentUser. If neither tab is
        // selected, the count stays 0 and nothing is appended.
        int otherTabItems = 0;
        string otherTabName = string.Empty;
        if (TabItem_CurrentUser.IsSelected)
        {
            otherTabItems = SettingsDataGridLocalMachine.ItemsCount;
            otherTabName = WinApp.Properties.Resources.Tab_LocalMachine;
        }
        else if (TabItem_LocalMachine.IsSelected)
        {
            otherTabItems = SettingsDataGridCurrentUser.ItemsCount;
            otherTabName = WinApp.Properties.Resources.Tab_CurrentUser;
        }

        string text = WinApp.Properties.Resources.StatusBar_FilteredView_Active;
        if (otherTabItems > 0)
        {
            text += " – " + string.Format(WinApp.Properties.Resources.StatusBar_FilteredView_OtherTab, otherTabItems, otherTabName);
        }

        FilterControlOverview.InformationalText = text;
    }

    private void TabControl_Scope_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This update runs for every SelectionChanged that reaches the handler, including events
        // bubbled up from child controls, because it comes before the source filter below.
        if (TabItem_RecallTerminator?.IsSelected == true && RecallTerminatorControl != null)
            RecallTerminatorControl.Update();

        // Only handle SelectionChanged from the TabControl itself, not from bubbled events
        // of child controls (e.g., ComboBox inside ArrowAccelControl).
        if (e.Source is TabControl tabControl && Equals(e.OriginalSource, tabControl))
        {
            // Difference View should not persist across tab switches
            if (!TabItem_CurrentUser.IsSelected && !TabItem_LocalMachine.IsSelected)
                SettingsDataGridControl.ClearDifferenceView();

            Update_Scope();
            SettingsDataGridControl.ResetSelectedItem();
        }

        // Premium: notify adapter of tab changes (adapter decides if anything needs updating)
        TabItem? removedTab  = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as TabItem : null;
        TabItem? addedTab    = e.AddedItems.Count > 0  ? e.AddedItems[0]   as TabItem : null;
        _premiumHost?.OnTabChanged(removedTab, addedTab);
    }

    private void Init_SecureBootCertificates()
    {
        // The control is created with technical details shown and stretched to fill its grid. The
        // tab is revealed only after the control has been added.
        SecureBootCertificatesControl = new SecureBootCertificatesControl(showTechnicalDetails: true)
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch
        };
        SecureBootCertificatesGrid.Children.Add(SecureBootCertificatesControl);

        TabItem_SecureBootCertificates.Visibility  = Visibility.Visible;
        TabItem_SecureBootCertificates.IsEnabled = true;
    }

    private void ToggleResourceScheme()
    {
        try
        {
            // Create instance if not exists
            if (ResDictSwitch == null)
                ResDictSwitch = new ResDictSwitch(this, StyleDictionaries);
            
            ResDictSwitch.ToggleResourceSheme(AppConfig.UserSettingsManager.UserSettings.AppViewMode);
        }
        finally
        {
            // The finally block makes LoadColorScheme run even when the toggle throws, and the
            // exception still propagates to the caller.
            LoadColorScheme();
        }
    }

    #endregion
}
