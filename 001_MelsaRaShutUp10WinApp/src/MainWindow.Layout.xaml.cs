/*
 * Builds the main window in code instead of XAML: the File, Actions, Profiles, View and Help
 * menus, the scope tabs, and a six-row grid that holds the toolbar, banners, tabs and status
 * controls. All named controls are then registered in a new name scope so lookups by name work.
 * The rest of the window logic hooks into the window procedure once the HWND exists.
 * OnSourceInitialized adds WndProc, which handles a silent close requested from another thread or
 * process and turns update flags into status notifications. HelpInitialize adds a second hook that
 * opens online help on F1 or on a registered help message. Separately,
 * EvaluateWindowsInsiderConflict warns once per OS build about applied settings that conflict with
 * Windows Insider enrollment and can reset them.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Text;
using System.IO.Pipes;
using System.Reflection;

using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.Controls.MetroWindow.Extensions;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using MelsaRa.ShutUp10.Lib.Engine;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.WinApp.Properties;
using MelsaRa.ShutUp10.WinApp.UI.Controls;
using MelsaRa.ShutUp10.WinApp.UI.Dialogs;

namespace MelsaRa.ShutUp10.WinApp;

public partial class MainWindow : System.Windows.Window
{
  private static System.Reflection.FieldInfo _menuDropAlignmentField = null;

  private static readonly string INI_KEY = "ALRITRA ShutUp10\\1.4";

  private static System.Collections.Generic.List<string> StyleDictionaries = new System.Collections.Generic.List<string>
  { 
    "pack://application:,,,/MelsaRa.Shared.Lib.UI;component/ResDict/_Full/",
    "pack://application:,,,/;component/Resources/Dictionaries/",
    "pack://application:,,,/MelsaRa.ShutUp10.RecallTerminator.Lib.UI;component/Resources/Dictionaries/",
    "pack://application:,,,/MelsaRa.Shared.Lib.Products;component/Resources/Dictionaries/",
    "pack://application:,,,/MelsaRa.ShutUp10.Lib.Premium;component/Resources/Dictionaries/",
    "pack://application:,,,/MelsaRa.License.RegWizardLib;component/UIElements/ResourceDictionaries/" };

  /// <summary>
  /// Holds the ID of the registered help message; -1 means it has not been registered yet, and
  /// HelpInitialize fills it in once for the whole process.
  /// </summary>
  private static int WindowsMessageShowHelp = -1;

  #region Layout

  internal System.Windows.Controls.Grid MainGrid;
  internal System.Windows.Controls.StackPanel Stats_Toolbar;

  internal System.Windows.Controls.MenuItem Menu_File;
  internal System.Windows.Controls.MenuItem Menu_File_ImportSettings;
  internal System.Windows.Controls.MenuItem Menu_File_ExportSettings;
  internal System.Windows.Controls.MenuItem Menu_File_ImportProfile;
  internal System.Windows.Controls.MenuItem Menu_File_ExportProfile;
  internal System.Windows.Controls.Separator Menu_File_Exit_Separator;
  internal System.Windows.Controls.MenuItem Menu_File_Exit;

  internal System.Windows.Controls.MenuItem Menu_Actions;
  internal System.Windows.Controls.MenuItem Menu_Actions_ApplyRecommendedSettings;
  internal System.Windows.Controls.Separator Menu_Actions_ApplyRecommendedSettings_Separator;
  internal System.Windows.Controls.MenuItem Menu_Actions_ApplyRecommendedAndLimitedSettings;
  internal System.Windows.Controls.MenuItem Menu_Actions_ApplyAllSettings;
  internal System.Windows.Controls.Separator Menu_Actions_ResetAllSettings_Separator;
  internal System.Windows.Controls.MenuItem Menu_Actions_Undo;
  internal System.Windows.Controls.MenuItem Menu_Actions_UndoLastSession;
  internal System.Windows.Controls.MenuItem Menu_Actions_UndoHistory;
  internal System.Windows.Controls.Separator Menu_Actions_UndoLastSession_Separator;
  internal System.Windows.Controls.MenuItem Menu_Actions_RestoreInitialState;
  internal System.Windows.Controls.Separator Menu_Actions_ResetAllSettings_InnerSeparator;
  internal System.Windows.Controls.MenuItem Menu_Actions_ResetAllSettings;
  internal System.Windows.Controls.MenuItem Menu_Actions_CreateSystemRestorePoint;
  internal System.Windows.Controls.Separator Menu_Actions_WindowsInsider_Separator;
  internal System.Windows.Controls.MenuItem Menu_Actions_WindowsInsider;

  internal System.Windows.Controls.MenuItem Menu_Profiles;
  internal System.Windows.Controls.MenuItem Menu_Profiles_ManageProfiles;
  internal System.Windows.Controls.MenuItem Menu_Profiles_SaveCurrentSettings;
  internal System.Windows.Controls.MenuItem Menu_Profiles_ImportProfile;
  internal System.Windows.Controls.MenuItem Menu_Profiles_ExportProfile;
  internal System.Windows.Controls.Separator Menu_Profiles_GlobalConfig_Separator;
  internal System.Windows.Controls.MenuItem Menu_Profiles_GlobalConfig;

  internal System.Windows.Controls.MenuItem Menu_View;
  internal System.Windows.Controls.MenuItem Menu_View_GroupByCategories;
  internal System.Windows.Controls.MenuItem Menu_View_HideUnaccessibleSettings;
  internal System.Windows.Controls.MenuItem Menu_View_HideBlockedByWindowsSettings;
  internal System.Windows.Controls.MenuItem Menu_View_ShowID;
  internal System.Windows.Controls.Separator Menu_Edit_Separator;
  internal System.Windows.Controls.MenuItem Menu_Edit;
  internal System.Windows.Controls.MenuItem Menu_Edit_ToggleEditMode;
  internal System.Windows.Controls.MenuItem Menu_Edit_ApplyBufferedChanges;
  internal System.Windows.Controls.MenuItem Menu_Edit_ClearBufferedChanges;
  internal System.Windows.Controls.Separator Menu_View_ServiceLog_Separator;
  internal System.Windows.Controls.MenuItem Menu_View_ServiceLog;
  internal System.Windows.Controls.Separator Menu_File_Settings_Separator;
  internal System.Windows.Controls.MenuItem Menu_File_Settings;

  internal System.Windows.Controls.MenuItem Menu_Help;
  internal System.Windows.Controls.MenuItem Menu_Help_QuickHelp;
  internal System.Windows.Controls.MenuItem Menu_Help_CheckUpdate;
  internal System.Windows.Controls.MenuItem Menu_Help_ChangeLog;
  internal System.Windows.Controls.Separator Menu_Help_WhyBigger_Separator;
  internal System.Windows.Controls.MenuItem Menu_Help_WhyBigger;
  internal System.Windows.Controls.Separator Menu_Help_ExploreMoreProducts_Separator;
  internal System.Windows.Controls.MenuItem Menu_Help_ExploreMoreProducts;
  internal System.Windows.Controls.Separator Menu_Help_About_Separator;
  internal System.Windows.Controls.MenuItem Menu_Help_About;

  internal System.Windows.Controls.Button Menu_RestartAsAdmin;

  internal UI.Controls.FreeEditionConflictBanner FreeEditionConflictBanner;
  internal UI.Controls.ChangesControl ChangesControl;

  /// <summary>
  /// Holds four tabs in this order: current user, local machine, and the two grid-hosted tabs, each
  /// of which is filled elsewhere.
  /// </summary>
  internal System.Windows.Controls.TabControl TabControl_Scope;

  internal System.Windows.Controls.TabItem TabItem_CurrentUser;
  internal System.Windows.Controls.ContentControl ManagedByOrgCurrentUserHost;
  internal System.Windows.Controls.ContentControl EnforcementInfoCurrentUserHost;
  internal System.Windows.Controls.ContentControl ProfileDeviationCurrentUserHost;
  internal UI.Controls.EditModeInfoControl EditModeBannerCurrentUser;
  internal UI.Controls.SettingsDataGridControl SettingsDataGridCurrentUser;

  internal System.Windows.Controls.TabItem TabItem_LocalMachine;
  internal System.Windows.Controls.Border Settings_AdminRightsRequired;
  internal System.Windows.Controls.Button Settings_AdminRightsRequired_Button;
  internal System.Windows.Controls.ContentControl ManagedByOrgLocalMachineHost;
  internal System.Windows.Controls.ContentControl EnforcementInfoLocalMachineHost;
  internal System.Windows.Controls.ContentControl ProfileDeviationLocalMachineHost;
  internal UI.Controls.EditModeInfoControl EditModeBannerLocalMachine;
  /// <summary>
  /// Unlike the current-user grid, this one is set to show LocalMachine items. The
  /// Settings_AdminRightsRequired border is docked above it in the same tab.
  /// </summary>
  internal UI.Controls.SettingsDataGridControl SettingsDataGridLocalMachine;

  internal System.Windows.Controls.TabItem TabItem_RecallTerminator;
  internal System.Windows.Controls.Grid RecallTerminatorGrid;

  internal System.Windows.Controls.TabItem TabItem_SecureBootCertificates;
  internal System.Windows.Controls.Grid SecureBootCertificatesGrid;

  internal UI.Controls.UpdateStatusControl UpdateStatusControl;
  internal UI.Controls.StatusBarControl StatusBarControl;

  /// <summary>
  /// Builds the main window: menu bar, scope tabs and status area
  /// </summary>
  public void InitializeComponent()
  {
    Loaded += Window_Loaded;
    Closing += Window_Closing;

    // File menu
    Menu_File_ImportSettings = NewMenuItem(nameof(Menu_File_ImportSettings), Menu_File_ImportSettings_Click);
    Menu_File_ExportSettings = NewMenuItem(nameof(Menu_File_ExportSettings), Menu_File_ExportSettings_Click);
    Menu_File_ImportProfile = NewMenuItem(nameof(Menu_File_ImportProfile), Menu_File_ImportProfile_Click);
    Menu_File_ExportProfile = NewMenuItem(nameof(Menu_File_ExportProfile), Menu_File_ExportProfile_Click);
    Menu_File_Exit_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_File_Exit_Separator) };
    Menu_File_Exit = NewMenuItem(nameof(Menu_File_Exit), Menu_File_Exit_Click);
    Menu_File = new System.Windows.Controls.MenuItem
    {
      Name = nameof(Menu_File),
      Header = Properties.Resources.Menu_File,
      Items = { Menu_File_ImportSettings, Menu_File_ExportSettings, Menu_File_ImportProfile, Menu_File_ExportProfile, Menu_File_Exit_Separator, Menu_File_Exit }
    };

    // Actions menu
    Menu_Actions_ApplyRecommendedSettings = NewMenuItem(nameof(Menu_Actions_ApplyRecommendedSettings), Menu_Actions_ApplyRecommendedSettings_Click, Properties.Resources.Menu_Actions_RecommendedOnly);
    Menu_Actions_ApplyRecommendedSettings_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_Actions_ApplyRecommendedSettings_Separator) };
    Menu_Actions_ApplyRecommendedAndLimitedSettings = NewMenuItem(nameof(Menu_Actions_ApplyRecommendedAndLimitedSettings), Menu_Actions_ApplyRecommendedAndLimitedSettings_Click, Properties.Resources.Menu_Actions_RecommendedAndLimited);
    Menu_Actions_ApplyAllSettings = NewMenuItem(nameof(Menu_Actions_ApplyAllSettings), Menu_Actions_ApplyAllSettings_Click, Properties.Resources.Menu_Actions_All);
    Menu_Actions_ResetAllSettings_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_Actions_ResetAllSettings_Separator) };
    Menu_Actions_UndoLastSession = NewMenuItem(nameof(Menu_Actions_UndoLastSession), Menu_Actions_UndoLastSession_Click);
    Menu_Actions_UndoHistory = NewMenuItem(nameof(Menu_Actions_UndoHistory), Menu_Actions_UndoHistory_Click);
    Menu_Actions_UndoLastSession_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_Actions_UndoLastSession_Separator) };
    Menu_Actions_RestoreInitialState = NewMenuItem(nameof(Menu_Actions_RestoreInitialState), Menu_Actions_RestoreInitialState_Click);
    Menu_Actions_ResetAllSettings_InnerSeparator = new System.Windows.Controls.Separator { Name = nameof(Menu_Actions_ResetAllSettings_InnerSeparator) };
    Menu_Actions_ResetAllSettings = NewMenuItem(nameof(Menu_Actions_ResetAllSettings), Menu_Actions_ResetAllSettings_Click, Properties.Resources.Menu_Actions_ResetAll);
    Menu_Actions_Undo = new System.Windows.Controls.MenuItem
    {
      Name = nameof(Menu_Actions_Undo),
      Header = Properties.Resources.Menu_Actions_Undo,
      Items = { Menu_Actions_UndoLastSession, Menu_Actions_UndoHistory, Menu_Actions_UndoLastSession_Separator, Menu_Actions_RestoreInitialState, Menu_Actions_ResetAllSettings_InnerSeparator, Menu_Actions_ResetAllSettings }
    };
    Menu_Actions_CreateSystemRestorePoint = NewMenuItem(nameof(Menu_Actions_CreateSystemRestorePoint), Menu_Actions_CreateSystemRestorePoint_Click);
    Menu_Actions_WindowsInsider_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_Actions_WindowsInsider_Separator) };
    Menu_Actions_WindowsInsider = NewMenuItem(nameof(Menu_Actions_WindowsInsider), Menu_Actions_WindowsInsider_Click, Properties.Resources.InsiderConflict_Title);
    Menu_Actions = new System.Windows.Controls.MenuItem
    {
      Name = nameof(Menu_Actions),
      Header = Properties.Resources.Menu_Actions,
      Items =
      {
        Menu_Actions_ApplyRecommendedSettings, Menu_Actions_ApplyRecommendedSettings_Separator, Menu_Actions_ApplyRecommendedAndLimitedSettings,
        Menu_Actions_ApplyAllSettings, Menu_Actions_ResetAllSettings_Separator, Menu_Actions_Undo, Menu_Actions_CreateSystemRestorePoint,
        Menu_Actions_WindowsInsider_Separator, Menu_Actions_WindowsInsider
      }
    };
    Menu_Actions.SubmenuOpened += Menu_Actions_SubmenuOpened;

    // Profiles menu
    Menu_Profiles_ManageProfiles = NewMenuItem(nameof(Menu_Profiles_ManageProfiles), Menu_Profiles_ManageProfiles_Click, Properties.Resources.Menu_Profiles_CustomProfiles);
    Menu_Profiles_SaveCurrentSettings = NewMenuItem(nameof(Menu_Profiles_SaveCurrentSettings), Menu_Profiles_SaveCurrentSettings_Click);
    Menu_Profiles_ImportProfile = NewMenuItem(nameof(Menu_Profiles_ImportProfile), Menu_Profiles_ImportProfile_Click);
    Menu_Profiles_ExportProfile = NewMenuItem(nameof(Menu_Profiles_ExportProfile), Menu_Profiles_ExportProfile_Click);
    Menu_Profiles_GlobalConfig_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_Profiles_GlobalConfig_Separator) };
    Menu_Profiles_GlobalConfig = NewMenuItem(nameof(Menu_Profiles_GlobalConfig), Menu_Profiles_GlobalConfig_Click);
    Menu_Profiles = new System.Windows.Controls.MenuItem
    {
      Name = nameof(Menu_Profiles),
      Header = Properties.Resources.Menu_Profiles,
      Items = { Menu_Profiles_ManageProfiles, Menu_Profiles_SaveCurrentSettings, Menu_Profiles_ImportProfile, Menu_Profiles_ExportProfile, Menu_Profiles_GlobalConfig_Separator, Menu_Profiles_GlobalConfig }
    };

    // View menu
    Menu_View_GroupByCategories = NewMenuItem(nameof(Menu_View_GroupByCategories), Menu_View_GroupByCategories_Click);
    Menu_View_GroupByCategories.IsCheckable = true;
    Menu_View_GroupByCategories.IsChecked = true;
    Menu_View_HideUnaccessibleSettings = NewMenuItem(nameof(Menu_View_HideUnaccessibleSettings), Menu_View_HideUnaccessibleSettings_Click);
    Menu_View_HideUnaccessibleSettings.IsCheckable = true;
    Menu_View_HideBlockedByWindowsSettings = NewMenuItem(nameof(Menu_View_HideBlockedByWindowsSettings), Menu_View_HideBlockedByWindowsSettings_Click);
    Menu_View_HideBlockedByWindowsSettings.IsCheckable = true;
    Menu_View_ShowID = NewMenuItem(nameof(Menu_View_ShowID), Menu_View_ShowID_Click);
    Menu_View_ShowID.IsCheckable = true;
    Menu_Edit_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_Edit_Separator) };
    Menu_Edit_ToggleEditMode = NewMenuItem(nameof(Menu_Edit_ToggleEditMode), Menu_Edit_ToggleEditMode_Click, Properties.Resources.Menu_Edit_EnableEditMode);
    Menu_Edit_ToggleEditMode.IsCheckable = true;
    Menu_Edit_ApplyBufferedChanges = NewMenuItem(nameof(Menu_Edit_ApplyBufferedChanges), Menu_Edit_ApplyBufferedChanges_Click);
    Menu_Edit_ClearBufferedChanges = NewMenuItem(nameof(Menu_Edit_ClearBufferedChanges), Menu_Edit_ClearBufferedChanges_Click);
    Menu_Edit = new System.Windows.Controls.MenuItem
    {
      Name = nameof(Menu_Edit),
      Header = Properties.Resources.Menu_Edit,
      Items = { Menu_Edit_ToggleEditMode, Menu_Edit_ApplyBufferedChanges, Menu_Edit_ClearBufferedChanges }
    };
    Menu_View_ServiceLog_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_View_ServiceLog_Separator) };
    Menu_View_ServiceLog = NewMenuItem(nameof(Menu_View_ServiceLog), Menu_View_ServiceLog_Click);
    Menu_File_Settings_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_File_Settings_Separator) };
    Menu_File_Settings = NewMenuItem(nameof(Menu_File_Settings), Menu_File_Settings_Click, Properties.Resources.Menu_View_Settings);
    Menu_View = new System.Windows.Controls.MenuItem
    {
      Name = nameof(Menu_View),
      Header = Properties.Resources.Menu_View,
      Items =
      {
        Menu_View_GroupByCategories, Menu_View_HideUnaccessibleSettings, Menu_View_HideBlockedByWindowsSettings, Menu_View_ShowID,
        Menu_Edit_Separator, Menu_Edit, Menu_View_ServiceLog_Separator, Menu_View_ServiceLog, Menu_File_Settings_Separator, Menu_File_Settings
      }
    };

    // Help menu
    Menu_Help_QuickHelp = NewMenuItem(nameof(Menu_Help_QuickHelp), Menu_Help_QuickHelp_Click);
    Menu_Help_CheckUpdate = NewMenuItem(nameof(Menu_Help_CheckUpdate), Menu_Help_CheckUpdate_Click);
    Menu_Help_ChangeLog = NewMenuItem(nameof(Menu_Help_ChangeLog), Menu_Help_ChangeLog_Click);
    Menu_Help_WhyBigger_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_Help_WhyBigger_Separator) };
    Menu_Help_WhyBigger = NewMenuItem(nameof(Menu_Help_WhyBigger), Menu_Help_WhyBigger_Click);
    Menu_Help_ExploreMoreProducts_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_Help_ExploreMoreProducts_Separator) };
    Menu_Help_ExploreMoreProducts = NewMenuItem(nameof(Menu_Help_ExploreMoreProducts), Menu_Help_ExploreMoreProducts_Click);
    Menu_Help_About_Separator = new System.Windows.Controls.Separator { Name = nameof(Menu_Help_About_Separator) };
    Menu_Help_About = NewMenuItem(nameof(Menu_Help_About), Menu_Help_About_Click);
    Menu_Help = new System.Windows.Controls.MenuItem
    {
      Name = nameof(Menu_Help),
      Header = Properties.Resources.Menu_Help,
      Items =
      {
        Menu_Help_QuickHelp, Menu_Help_CheckUpdate, Menu_Help_ChangeLog, Menu_Help_WhyBigger_Separator, Menu_Help_WhyBigger,
        Menu_Help_ExploreMoreProducts_Separator, Menu_Help_ExploreMoreProducts, Menu_Help_About_Separator, Menu_Help_About
      }
    };

    // Toolbar with menu bar and elevation button
    Menu_RestartAsAdmin = new System.Windows.Controls.Button { Name = nameof(Menu_RestartAsAdmin), Content = Properties.Resources.MainWindow_RestartAsAdmin };
    Menu_RestartAsAdmin.Click += ElevateAppButton_Click;
    var menuBar = new System.Windows.Controls.Menu
    {
      Items = { Menu_File, Menu_Actions, Menu_Profiles, Menu_View, Menu_Help }
    };
    Stats_Toolbar = new System.Windows.Controls.StackPanel
    {
      Name = nameof(Stats_Toolbar),
      Orientation = System.Windows.Controls.Orientation.Horizontal,
      Children = { menuBar, Menu_RestartAsAdmin }
    };

    FreeEditionConflictBanner = new UI.Controls.FreeEditionConflictBanner { Name = nameof(FreeEditionConflictBanner) };
    ChangesControl = new UI.Controls.ChangesControl { Name = nameof(ChangesControl) };

    // Current user scope
    ManagedByOrgCurrentUserHost = new System.Windows.Controls.ContentControl { Name = nameof(ManagedByOrgCurrentUserHost) };
    EnforcementInfoCurrentUserHost = new System.Windows.Controls.ContentControl { Name = nameof(EnforcementInfoCurrentUserHost) };
    ProfileDeviationCurrentUserHost = new System.Windows.Controls.ContentControl { Name = nameof(ProfileDeviationCurrentUserHost) };
    EditModeBannerCurrentUser = new UI.Controls.EditModeInfoControl { Name = nameof(EditModeBannerCurrentUser) };
    SettingsDataGridCurrentUser = new UI.Controls.SettingsDataGridControl { Name = nameof(SettingsDataGridCurrentUser) };
    TabItem_CurrentUser = new System.Windows.Controls.TabItem
    {
      Name = nameof(TabItem_CurrentUser),
      Header = Properties.Resources.Tab_CurrentUser,
      Content = NewDockPanel(ManagedByOrgCurrentUserHost, EnforcementInfoCurrentUserHost, ProfileDeviationCurrentUserHost, EditModeBannerCurrentUser, SettingsDataGridCurrentUser)
    };

    // Local machine scope
    Settings_AdminRightsRequired_Button = new System.Windows.Controls.Button { Name = nameof(Settings_AdminRightsRequired_Button) };
    Settings_AdminRightsRequired_Button.Click += Settings_AdminRightsRequired_Button_Click;
    Settings_AdminRightsRequired = new System.Windows.Controls.Border
    {
      Name = nameof(Settings_AdminRightsRequired),
      Child = Settings_AdminRightsRequired_Button
    };
    ManagedByOrgLocalMachineHost = new System.Windows.Controls.ContentControl { Name = nameof(ManagedByOrgLocalMachineHost) };
    EnforcementInfoLocalMachineHost = new System.Windows.Controls.ContentControl { Name = nameof(EnforcementInfoLocalMachineHost) };
    ProfileDeviationLocalMachineHost = new System.Windows.Controls.ContentControl { Name = nameof(ProfileDeviationLocalMachineHost) };
    EditModeBannerLocalMachine = new UI.Controls.EditModeInfoControl { Name = nameof(EditModeBannerLocalMachine) };
    SettingsDataGridLocalMachine = new UI.Controls.SettingsDataGridControl { Name = nameof(SettingsDataGridLocalMachine), ShowItems = UI.Controls.SettingsDataGridControl.ShowItemsType.LocalMachine };
    TabItem_LocalMachine = new System.Windows.Controls.TabItem
    {
      Name = nameof(TabItem_LocalMachine),
      Header = Properties.Resources.Tab_LocalMachine,
      Content = NewDockPanel(Settings_AdminRightsRequired, ManagedByOrgLocalMachineHost, EnforcementInfoLocalMachineHost, ProfileDeviationLocalMachineHost, EditModeBannerLocalMachine, SettingsDataGridLocalMachine)
    };

    // Recall Terminator and Secure Boot certificates
    RecallTerminatorGrid = new System.Windows.Controls.Grid { Name = nameof(RecallTerminatorGrid) };
    TabItem_RecallTerminator = new System.Windows.Controls.TabItem { Name = nameof(TabItem_RecallTerminator), Header = Properties.Resources.TabItem_RecallTerminator, Content = RecallTerminatorGrid };
    SecureBootCertificatesGrid = new System.Windows.Controls.Grid { Name = nameof(SecureBootCertificatesGrid) };
    TabItem_SecureBootCertificates = new System.Windows.Controls.TabItem { Name = nameof(TabItem_SecureBootCertificates), Header = Properties.Resources.SecureBootCertificates_TabHeader, Content = SecureBootCertificatesGrid };

    TabControl_Scope = new System.Windows.Controls.TabControl
    {
      Name = nameof(TabControl_Scope),
      Items = { TabItem_CurrentUser, TabItem_LocalMachine, TabItem_RecallTerminator, TabItem_SecureBootCertificates }
    };
    TabControl_Scope.SelectionChanged += TabControl_Scope_SelectionChanged;

    UpdateStatusControl = new UI.Controls.UpdateStatusControl { Name = nameof(UpdateStatusControl) };
    StatusBarControl = new UI.Controls.StatusBarControl { Name = nameof(StatusBarControl) };

    MainGrid = new System.Windows.Controls.Grid { Name = nameof(MainGrid) };
    AddRow(MainGrid, Stats_Toolbar, System.Windows.GridLength.Auto);
    AddRow(MainGrid, FreeEditionConflictBanner, System.Windows.GridLength.Auto);
    AddRow(MainGrid, ChangesControl, System.Windows.GridLength.Auto);
    AddRow(MainGrid, TabControl_Scope, new System.Windows.GridLength(1, System.Windows.GridUnitType.Star));
    AddRow(MainGrid, UpdateStatusControl, System.Windows.GridLength.Auto);
    AddRow(MainGrid, StatusBarControl, System.Windows.GridLength.Auto);

    Content = MainGrid;

    // FindName looks the controls up by name, as it would in a window built from XAML
    System.Windows.NameScope.SetNameScope(this, new System.Windows.NameScope());
    RegisterNames(this);
  }

  /// <summary>
  /// Registers the named controls of the window; user controls keep the names inside them to themselves
  /// </summary>
  private void RegisterNames(System.Windows.DependencyObject parent)
  {
    // Walks the logical tree depth-first. Children that are not FrameworkElements, such as plain
    // header strings, are skipped by the pattern check.
    foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(parent))
    {
      if (child is System.Windows.FrameworkElement element)
      {
        // Unnamed containers like the menu bar and the dock panels are not registered but are
        // still descended into. RegisterName throws on a duplicate name in one scope, so every
        // control name here must be unique.
        if (!string.IsNullOrEmpty(element.Name))
          RegisterName(element.Name, element);
        // Not descending into a UserControl keeps the names declared inside it out of the window's
        // scope.
        if (element is not System.Windows.Controls.UserControl)
          RegisterNames(element);
      }
    }
  }

  /// <summary>
  /// The header is the resource named like the item unless another text is given
  /// </summary>
  private static System.Windows.Controls.MenuItem NewMenuItem(string name, System.Windows.RoutedEventHandler click, string header = null)
  {
    // ResourceManager.GetString returns null when no resource has that name, in which case the
    // item has no header text.
    var menuItem = new System.Windows.Controls.MenuItem { Name = name, Header = header ?? Properties.Resources.ResourceManager.GetString(name) };
    menuItem.Click += click;
    return menuItem;
  }

  /// <summary>
  /// Stacks all elements at the top; the last one fills the remaining space
  /// </summary>
  private static System.Windows.Controls.DockPanel NewDockPanel(params System.Windows.UIElement[] elements)
  {
    // LastChildFill makes the final child take all remaining space, whatever its own Dock value.
    var panel = new System.Windows.Controls.DockPanel { LastChildFill = true };
    for (var i = 0; i < elements.Length; i++)
    {
      // Every element but the last is docked to the top in the order given. With the five
      // current-user elements, the host controls and banner stack up and the settings grid fills
      // the rest. An empty array yields an empty panel.
      if (i < elements.Length - 1)
        System.Windows.Controls.DockPanel.SetDock(elements[i], System.Windows.Controls.Dock.Top);
      panel.Children.Add(elements[i]);
    }
    return panel;
  }

  private static void AddRow(System.Windows.Controls.Grid grid, System.Windows.UIElement element, System.Windows.GridLength height)
  {
    // Each call appends one row and places the element in it. The sixth call puts StatusBarControl
    // in row 5. Only the tab control's row is star-sized, so it takes whatever height the auto
    // rows leave.
    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = height });
    System.Windows.Controls.Grid.SetRow(element, grid.RowDefinitions.Count - 1);
    grid.Children.Add(element);
  }

  #endregion

  /// <summary>
  /// Runs in two modes. At startup (force false) it checks at most once per window, and only when
  /// the app is in the foreground, the warning is not suppressed, and the machine is enrolled. The
  /// menu entry passes force true to skip all of these gates and the per-build check.
  /// </summary>
  internal void EvaluateWindowsInsiderConflict(bool force = false)
  {
    if (!force)
    {
      // The flag is set before any gate is tested, so a startup check that returns early or throws
      // is not retried. A forced run neither reads nor sets it.
      if (_windowsInsiderConflictChecked)
        return;
      _windowsInsiderConflictChecked = true;
    }

    try
    {
      // Startup evaluation obeys the full gate set; the Actions-menu trigger passes force=true and only needs
      // the detection to say yes (the user deliberately asked to review).
      if (!force)
      {
        if (App.RunInBackground || AppConfig.StartParameters.Silent)
          return;

        if (AppConfig.UserSettingsManager.UserSettings.DoNotShowWindowsInsiderConflictWarning)
          return;

        if (!WindowsInsiderDetector.IsParticipating())
          return;
      }

      // Both checks are made: IsBlocked decides whether anything conflicts, and an empty list of
      // enabled conflicting settings also ends the check without a dialog.
      if (!WindowsInsiderConflicts.IsBlocked(MelsaRa.ShutUp10.Lib.Engine.Config.Globals.SettingCollection))
      {
        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("EvaluateWindowsInsiderConflict: enrolled, but no blocking setting is applied - nothing to warn about");
        return;
      }

      var conflictingSettings = WindowsInsiderConflicts.GetEnabledConflictingSettings(MelsaRa.ShutUp10.Lib.Engine.Config.Globals.SettingCollection);
      if (conflictingSettings.Count == 0)
        return;

      // A conflict that was already handled for the current build is not prompted again on startup.
      // Explicit user action always re-prompts.
      if (!force && IsConflictAlreadyHandledForThisBuild())
      {
        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("EvaluateWindowsInsiderConflict: conflict already handled on build {0} - not prompting again", SystemInfo.OSBuildText);
        return;
      }

      // Each setting is shown by its localized name if Settings resources have one, otherwise by
      // its ID. Blank names are dropped, and Distinct shows a name shared by two settings only
      // once.
      var settingNames = conflictingSettings.Select(s => Properties.Settings.ResourceManager.GetString(s.SettingID.ToString()) ?? s.ID ?? string.Empty)
                                            .Where(n => !string.IsNullOrWhiteSpace(n))
                                            .Distinct()
                                            .ToList();

      var dialog = new WindowsInsiderConflictDialog(settingNames)
      {
        Owner = this
      };

      // ShowDialog returns a nullable bool; both null and false count as No below.
      var result = dialog.ShowDialog();

      // The checkbox suppresses the automatic warning in the future.
      // It is independent of the main Yes/No answer.
      if (dialog.DoNotShowAgain.IsChecked.GetValueOrDefault())
      {
        AppConfig.UserSettingsManager.UserSettings.DoNotShowWindowsInsiderConflictWarning = true;
        AppConfig.UserSettingsManager.Save(null, null);
      }

      // Every conflicting setting is attempted even after one fails. With three settings and one
      // failed reset, allReset ends false: the build is still recorded as handled,
      // WindowsInsiderSettingsRelaxed is not set, and the warning box is shown.
      if (result.GetValueOrDefault())
      {
        var allReset = true;
        foreach (var setting in conflictingSettings)
        {
          if (!setting.ResetToFactory())
          {
            allReset = false;
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("EvaluateWindowsInsiderConflict: ResetToFactory failed for {0}", setting.ID);
          }
        }

        // Acknowledged for this build either way, so a failed reset does not re-prompt on every launch.
        AppConfig.UserSettingsManager.UserSettings.WindowsInsiderConflictHandledForBuild = SystemInfo.OSBuildText;
        if (allReset)
          AppConfig.UserSettingsManager.UserSettings.WindowsInsiderSettingsRelaxed = true;
        AppConfig.UserSettingsManager.Save(null, null);

        // Runs after the save so the grids reflect the reset values.
        RefreshSettings();

        if (!allReset)
        {
          // The warning appears only if the InsiderConflict_ResetFailed resource exists and is
          // non-empty.
          var failedResetText = Properties.Resources.ResourceManager.GetString("InsiderConflict_ResetFailed") ?? string.Empty;
          if (failedResetText.Length > 0)
            MessageBoxEx.Show(failedResetText, Properties.Resources.InsiderConflict_Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
      }
    }
    catch (Exception exception)
    {
      // Detection must never affect startup; log and continue.
      MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("EvaluateWindowsInsiderConflict failed: {0}", exception.Message);
    }
  }

  /// <summary>
  /// Indicates whether the Windows Insider conflict has already been handled for the currently installed build.
  /// </summary>
  private static bool IsConflictAlreadyHandledForThisBuild()
  {
    var handledFor = AppConfig.UserSettingsManager.UserSettings.WindowsInsiderConflictHandledForBuild;

    // A null or empty stored build never matches. After an OS build change the comparison fails,
    // so the startup prompt can appear again. Case is ignored.
    return !string.IsNullOrEmpty(handledFor)
        && string.Equals(handledFor, SystemInfo.OSBuildText, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Shows the "Windows Insider" Actions-menu entry only on enrolled installations, so non-enrolled Windows users
  /// never see it.
  /// </summary>
  internal void InitializeWindowsInsiderMenu()
  {
    // Evaluated only when this method is called; the entry and its separator do not change
    // visibility on their own afterwards.
    var visibility = WindowsInsiderDetector.IsParticipating() ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    Menu_Actions_WindowsInsider.Visibility = visibility;
    Menu_Actions_WindowsInsider_Separator.Visibility = visibility;
  }

  /// <summary>
  /// Runs the conflict review forced, because the user is explicitly asking to review the conflicts.
  /// </summary>
  private void Menu_Actions_WindowsInsider_Click(object sender, System.Windows.RoutedEventArgs e)
  {
    EvaluateWindowsInsiderConflict(force: true);
  }

  private void HelpInitialize()
  {
    // RegisterWindowMessage returns the same ID for the same string across processes, so another
    // program can post this message to request help.
    if (WindowsMessageShowHelp == -1)
      WindowsMessageShowHelp = NativeMethods.RegisterWindowMessage("WM_SHOWHELP");

    // Delegate to show help
    HelpProviderBase.ShowOnlineHelpCallback = MainWindow.ShowOnlineHelp;

    // The as-cast with ?. means no hook is added if the window has no HwndSource yet. This is why
    // the method is called from OnSourceInitialized.
    var source = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
    source?.AddHook(ShowHelp_WindowProc);
  }

  /// <summary>
  /// Show help
  /// </summary>
  public static void ShowOnlineHelp(int helpID = -1)
  {
    // Any negative ID, including the default -1, falls back to 100.
    if (helpID < 0)
      helpID = 100;
    // Open help using goID:
    GoID.OpenHelpID(helpID, null);
  }


  private static System.IntPtr ShowHelp_WindowProc(System.IntPtr hwnd, int msg, System.IntPtr wparam, System.IntPtr lparam, ref bool handled)
  {
    // Matches either the registered help message or WM_KEYDOWN with virtual key F1. Both are
    // marked handled so they are not processed further.
    if (msg == WindowsMessageShowHelp
      || ((msg == 0x0100) && (wparam.ToInt32() == 0x70)))
    {
      HelpProviderBase.ShowOnlineHelpWnd(hwnd);
      handled = true;
    }
    return System.IntPtr.Zero;
  }

  /// <summary>
  /// Custom message handler for the window messages
  /// </summary>
  private System.IntPtr WndProc(System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
  {
    // InSendMessage is true when the WM_CLOSE was sent from another thread or process.
    // ReplyMessage releases that sender at once instead of keeping it blocked while the window
    // shuts down. Handled is never set here, so the close itself continues through normal
    // processing.
    if (msg == WM_CLOSE && InSendMessage())
    {
      // reply to the WM_CLOSE message and prepare for a silent close
      ReplyMessage(System.IntPtr.Zero);
      _isSilentClose = true;

      // signal to TALVIRA10Premium to close the instance
      PremiumGlobals.PremiumManager?.SignalSilentShutdown();

      MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(Properties.Resources.Log_SilentShutdown);

      // Cancels any running batch so the shutdown is not held up by it.
      _batchCancellationTokenSource?.Cancel();
    }

    // update status control
    if (AppConfig.UserSettingsManager.SignalNotifications.UpdateCheckChanged == true)
      AppConfig.UserSettingsManager.SignalNotifications.UpdateCheckChanged = false;
    // At most one notification is added per message, in this priority order: app update, config
    // update, app update failure, config update failure. Flags still set are picked up on later
    // messages while IsSignaled stays true. If AppUpdateAvailable and ConfigUpdateFailed are both
    // set, AppUpdated is added first and ConfigUpdateFailed on a following message.
    if (AppConfig.UserSettingsManager.SignalNotifications.IsSignaled == true)
    {
      if (AppConfig.UserSettingsManager.SignalNotifications.AppUpdateAvailable == true)
      {
        AppConfig.UserSettingsManager.SignalNotifications.AppUpdateAvailable = false;
        UpdateStatusControl.AddNotification(UI.Controls.UpdateStatusControl.Notification.AppUpdated);
      }
      else if (AppConfig.UserSettingsManager.SignalNotifications.ConfigUpdateAvailable == true)
      {
        AppConfig.UserSettingsManager.SignalNotifications.ConfigUpdateAvailable = false;
        UpdateStatusControl.AddNotification(UI.Controls.UpdateStatusControl.Notification.ConfigUpdated);
      }
      else if (AppConfig.UserSettingsManager.SignalNotifications.AppUpdateFailed == true)
      {
        AppConfig.UserSettingsManager.SignalNotifications.AppUpdateFailed = false;
        UpdateStatusControl.AddNotification(UI.Controls.UpdateStatusControl.Notification.AppUpdateFailed);
      }
      else if (AppConfig.UserSettingsManager.SignalNotifications.ConfigUpdateFailed == true)
      {
        AppConfig.UserSettingsManager.SignalNotifications.ConfigUpdateFailed = false;
        UpdateStatusControl.AddNotification(UI.Controls.UpdateStatusControl.Notification.ConfigUpdateFailed);
      }
    }
    return System.IntPtr.Zero;
  }

  /// <summary>
  /// Initialize window extensions, restore the window placement and hook the window messages
  /// </summary>
  protected override void OnSourceInitialized(System.EventArgs e)
  {
    // OnSourceInitialized is raised after the HWND exists, which the window extensions, the hooks
    // and the placement code all rely on.
    base.OnSourceInitialized(e);
    MaximizeWindow.InitMaximizeWindow(this);
    SingleInstanceEx.InitSingleInstance(this);
    SnapLayoutEx.InitSnapLayout(this);

    FilterControlOverview.HookCtrlF(this);

    // A direct cast, unlike the as-cast in HelpInitialize.
    var source = (System.Windows.Interop.HwndSource)System.Windows.PresentationSource.FromVisual(this);
    source.AddHook(WndProc);

    // Placement is restored only from a non-empty saved string. The maximized-window move runs
    // after SetPlacement and uses the same saved value.
    if (!string.IsNullOrEmpty(AppConfig.UserSettingsManager.UserSettings.WindowPosition))
    {
      MainWindowEx.SetPlacement(this, AppConfig.UserSettingsManager.UserSettings.WindowPosition, App.RunInBackground);
      WindowPlacement.MoveMaximizedToSavedMonitor(this, AppConfig.UserSettingsManager.UserSettings.WindowPosition);
    }

    // Initialize WM_SHOWHELP hook
    HelpInitialize();
  }

  internal class NativeMethods
  {
    /// <summary>
    /// PostMessage to this handle value goes to all top-level windows, which lets a registered
    /// message reach other instances.
    /// </summary>
    public const int HWND_BROADCAST = 0xFFFF;

    [System.Runtime.InteropServices.DllImport("user32", EntryPoint = "PostMessage")]
    public static extern bool PostMessage(System.IntPtr hwnd, int msg, System.IntPtr wparam, System.IntPtr lparam);

    [System.Runtime.InteropServices.DllImport("user32", EntryPoint = "RegisterWindowMessage", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int RegisterWindowMessage(string message);
  }
}
