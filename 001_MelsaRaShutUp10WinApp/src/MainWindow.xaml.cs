/*
 * Builds and keeps current the main window of a settings tool, which shows two setting grids
 * (current user and local machine) and a menu whose entries change with administrator rights,
 * service availability and stored user preferences. The constructor wires up the view models,
 * popup alignment, icon and undo-session tracking. Window_Loaded then runs the full start
 * sequence, and ShowOrHideMenuEntries settles which menu items appear. The visibility helpers
 * share one order: hide entries first, apply preferences, then apply the admin and service checks,
 * then tidy separators, and last collapse empty top-level menus. RefreshSettings is the common
 * path that redraws the grids and the panels that depend on them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Logic.AutoReapply;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.ShutUp10.Lib.Premium.Licensing;
using MelsaRa.ShutUp10.WinApp.Licensing;
using MelsaRa.ShutUp10.WinApp.Premium;
using MelsaRa.ShutUp10.Lib.Premium.UI.Controls;
using MelsaRa.ShutUp10.WinApp.ViewModel;
using MelsaRa.ShutUp10.WinApp.WinSys;
using MelsaRa.ShutUp10.WinApp.UI.Controls;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Controls;
using Config = MelsaRa.ShutUp10.Lib.Engine.Config;
using Configuration = MelsaRa.ShutUp10.Lib.Engine.Configuration;

namespace MelsaRa.ShutUp10.WinApp
{
    /// <summary>
    /// MainWindow class.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields

        /// <summary>
        /// Created in code by ShowOrHideMenuEntries rather than in XAML, so it stays null until
        /// that method has run; UpdateStartServiceMenuVisibility returns early while it is null.
        /// </summary>
        private MenuItem? _menuFileStartService;
        private Separator? _menuFileStartServiceSeparator;
        /// <summary>
        /// Records Globals.IsServiceAvailable as it was at the last RefreshSettings call, so later
        /// code can tell whether service availability has changed since the grids were built.
        /// </summary>
        private bool _serviceAvailabilityAtLastGridRefresh;

        private AboutDialog? AboutDialog;

        private AppLicensing? _appLicensing;
        private BackgroundCheckScheduler? _backgroundCheckScheduler;
        private bool _postStartFlowRan;
        /// <summary>
        /// Internal rather than private, so other types in the assembly can read or set whether a
        /// batch operation is in progress.
        /// </summary>
        internal bool _isBatchOperationRunning;
        private CancellationTokenSource? _batchCancellationTokenSource;
        private TitleBarFilterControl? _FilterControlOverview;
        private bool _isProcessingFilter;
        private PremiumHostAdapter? _premiumHost;
        private EnforcementInfoControl? _enforcementInfoCurrentUser;
        private EnforcementInfoControl? _enforcementInfoLocalMachine;
        private ProfileDeviationInfoControl? _profileDeviationCurrentUser;
        private ProfileDeviationInfoControl? _profileDeviationLocalMachine;
        private DispatcherTimer? _settingChangeMonitorTimer;
        private bool _settingChangeMonitorRunning;
        private AutoReapplyNotificationManager? _notificationManager;
        private Dictionary<string, bool?>? _monitorBaseline;
        private bool _showProductCardsDialogAlreadyShown;
        private RecallTerminatorControl? RecallTerminatorControl;
        private SecureBootCertificatesControl? SecureBootCertificatesControl;
        private ResDictSwitch? ResDictSwitch;
        private bool _windowsInsiderConflictChecked;
        private bool _isSilentClose;

        /// <summary>
        /// One view-model collection per scope, each bound as the DataContext of its grid in the
        /// constructor and filled by Init in Window_Loaded.
        /// </summary>
        private readonly SettingViewModelCollection SettingViewModelsCurrentUser = new SettingViewModelCollection(SettingsDataGridControl.ShowItemsType.CurrentUser);
        private readonly SettingViewModelCollection SettingViewModelsLocalMachine = new SettingViewModelCollection(SettingsDataGridControl.ShowItemsType.LocalMachine);
        /// <summary>
        /// Starts true, which marks the first show of the window as different from later ones.
        /// </summary>
        private bool _firstShowWindowCall = true;
        private string Filter = string.Empty;
        /// <summary>
        /// DateTime.MinValue is earlier than any real file timestamp, so the first comparison
        /// against an actual write time always counts as a change.
        /// </summary>
        private DateTime _globalSettingsLastWriteUtc = DateTime.MinValue;

        #endregion

        #region Constants
        /// <summary>
        /// Name of a stored value, paired with the value that selects the blue-gray scheme.
        /// </summary>
        private const string REGISTRY_VALUE_COLORSCHEME = "ColorScheme";
        private const string REGISTRY_VALUE_COLORSCHEME_BLUEGRAY = "blue";

        private const string REGISTRY_VALUE_HIDESETTINGS = "HideSettings";

        /// <summary>
        /// WPF pack URIs: the first form, with no assembly name, points at resources in this
        /// assembly; the others point at the Resources folder of the named referenced assemblies.
        /// </summary>
        private const string DictionariesPath = "pack://application:,,,/;component/Resources/Dictionaries/";
        private const string RecallTerminatorDictionariesPath = "pack://application:,,,/MelsaRa.ShutUp10.RecallTerminator.Lib.UI;component/Resources/Dictionaries/";
        private const string ProductCardsDictionariesPath = "pack://application:,,,/MelsaRa.Shared.Lib.Products;component/Resources/Dictionaries/";
        private const string PremiumDictionariesPath = "pack://application:,,,/MelsaRa.ShutUp10.Lib.Premium;component/Resources/Dictionaries/";
        private const string RegWizardDictionariesPath = "pack://application:,,,/MelsaRa.License.RegWizardLib;component/UIElements/ResourceDictionaries/";

        /// <summary>
        /// The Win32 message that asks a window to close.
        /// </summary>
        private const int WM_CLOSE = 0x0010;

        #endregion

        #region Native Methods

        /// <summary>
        /// Win32 call that reports whether the current thread is handling a message sent
        /// synchronously from another thread with SendMessage.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "InSendMessage")]
        private static extern bool InSendMessage();

        /// <summary>
        /// Win32 call that returns a result to the sender of such a message, letting the sending
        /// thread carry on before this thread has finished handling it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ReplyMessage")]
        private static extern bool ReplyMessage(nint lResult);

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because every named control used below, such as the setting grids,
            // exists only after the XAML has loaded.
            InitializeComponent();

            // Keep menu popups in standard alignment, also after system parameter changes.
            _menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // Applied once at startup; the subscription on the next line applies it again whenever
            // a system parameter changes.
            EnsureStandardPopupAlignment();
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

            // ApplicationTitle is worked out from the full name and the administrator flag, so an
            // elevated process can get a different title.
            Title = ApplicationTitle;
            Icon = SafeIconLoader.LoadIconSafely(Config.SharedGlobals.ApplicationIcon);

            // Also called from SystemParameters_StaticPropertyChanged, so the resource scheme
            // follows system setting changes.
            ToggleResourceScheme();

            // Each grid binds to its own collection; the collections stay empty until Init is
            // called in Window_Loaded.
            SettingsDataGridCurrentUser.DataContext = SettingViewModelsCurrentUser;
            SettingsDataGridLocalMachine.DataContext = SettingViewModelsLocalMachine;

            // Set callback for Create System Restore Point button in RecallTerminator tab
            ShutUp10Control.AskUserToCreateSystemRestorePointCallback = () => SystemRestorePoint.AskUserToCreateSystemRestorePoint(false);
            // Both controls ask the same question with the same argument, so restore-point prompts
            // behave the same whichever control triggers them.
            AppBusterControl.AskUserToCreateSystemRestorePointCallback = () => SystemRestorePoint.AskUserToCreateSystemRestorePoint(false);

            // Undo / Session recording (PE)
            UndoRecorder.Initialize(Configuration.AppConfig.UserSettingsManager);
            // The undo recorder is given the user settings manager before any session starts;
            // sessions then follow window visibility, and the Closed handler ends the last one.
            PendingEnforcementJournal.Enable();
            IsVisibleChanged += MainWindow_IsVisibleChanged_Undo;
            Closed += (_, _) => UndoRecorder.EndSession();
        }

        /// <summary>
        /// Starts an undo session whenever the window becomes visible and ends it when the window
        /// is hidden, so hiding to the background closes the current session.
        /// </summary>
        private void MainWindow_IsVisibleChanged_Undo(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Skips the event when NewValue is not a bool, so only real visibility changes start
            // or end sessions.
            if (e.NewValue is bool visible)
            {
                if (visible)
                    UndoRecorder.BeginSession();
                else
                    UndoRecorder.EndSession();
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the application title.
        /// </summary>
        public static string ApplicationTitle => MelsaRa.Shared.Lib.UI.Support.Title.GetApplicationTitle(Config.SharedGlobals.ApplicationNameFull, Config.SharedConfig.IsAdministrator);

        #endregion

        #region Callbacks

        /// <summary>
        /// Handles every static SystemParameters change, not only menu alignment, and re-applies
        /// both the alignment and the resource scheme each time.
        /// </summary>
        private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();
            ToggleResourceScheme();
        }

        /// <summary>
        /// Sets the menu drop alignment to standard (false) if it is currently set to true.
        /// </summary>
        private static void EnsureStandardPopupAlignment()
        {
            // Writes only when the system reports right-aligned drop-downs and the reflected
            // private field was found; if the lookup returned null this does nothing.
            if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField != null)
            {
                // Sets the private static field directly through reflection, because the public
                // MenuDropAlignment property has no setter.
                _menuDropAlignmentField.SetValue(null, false);
            }
        }


        private static void CheckForUpdatedVersion()
        {
            GoID.Open(GoID.Page.CheckNewVersion_WinApp);
        }

        private static void VisitChangeLog()
        {
            Config.SharedGlobals.OpenChangeLog();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            CheckForUpdatedVersion();
            // Marking the event handled stops WPF from also following the hyperlink's own
            // NavigateUri.
            e.Handled = true;
        }

        private void Hyperlink_RequestNavigate_Homepage(object sender, RequestNavigateEventArgs e)
        {
            GoID.Open(GoID.Page.Homepage);
            e.Handled = true;
        }

        #endregion

        public void RefreshSettings()
        {
            // Captures service availability before the grid is rebuilt, so the stored value
            // matches the state the grids were built with.
            _serviceAvailabilityAtLastGridRefresh = Config.Globals.IsServiceAvailable;
            SettingsDataGridControl.Refresh();
            UpdateTabHeader();
            RefreshEnforcementInfo();
            RefreshPremiumOverviewTab();
            // Runs last, so the monitor baseline is taken from the state that has just been shown.
            ResetMonitorBaseline();
        }

        /// <summary>
        /// Refreshes IsDrifted highlighting on all visible ViewModels without DataGrid re-creation.
        /// Call after profile import/download when settings don't change but drift state does.
        /// </summary>
        public void RefreshSettingDriftHighlighting()
        {
            // Re-raises property notifications on existing view models; the grids and their rows
            // are not rebuilt.
            foreach (var vm in SettingViewModelsCurrentUser)
                vm.RefreshAllProperties();
            foreach (var vm in SettingViewModelsLocalMachine)
                vm.RefreshAllProperties();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The wait cursor stays for the whole start sequence and is restored when the using
            // block ends, even if a step throws.
            using (new WaitCursor())
            {
                Menu_View_HideUnaccessibleSettings.IsChecked = ReadHideSettingsFromConfig();

                Menu_View_HideBlockedByWindowsSettings.Visibility = Visibility.Visible;
                Menu_View_HideBlockedByWindowsSettings.IsChecked = AppConfig.UserSettingsManager.UserSettings.HideBlockedByWindowsSettings ?? false;

                // Both collections have to be filled before RefreshSettings, which refreshes the
                // grids and resets the baseline from their contents.
                SettingViewModelsCurrentUser.Init();
                SettingViewModelsLocalMachine.Init();
                RefreshSettings();

                // When a linked setting changes, both scopes are refreshed by id, because the same
                // setting id can show up in either grid.
                Config.Globals.OnLinkedSettingChanged = (settingId) =>
                {
                    SettingViewModelsCurrentUser.RefreshSettingById(settingId);
                    SettingViewModelsLocalMachine.RefreshSettingById(settingId);
                };

                InitializeEditMenu();
                InitializeProfilesMenu();
                InitializePremiumIntegration();
                InitLicensing();
                Init_Menu();
                Init_FilterControl();
                Init_Scope();

                Init_RecallTerminator();
                Init_SecureBootCertificates();

                // Runs after licensing, premium and menu set-up, so its visibility decisions have
                // the final say over earlier changes.
                ShowOrHideMenuEntries();

                CheckChangesComparedToLastStart();

                // A window that starts minimized is hidden at once; resetting Opacity and
                // ShowActivated makes a later Show appear fully visible and take focus.
                if (WindowState == WindowState.Minimized)
                {
                    Hide();
                    Opacity = 1;
                    ShowActivated = true;
                }
            }
        }

        /// <summary>
        /// Shows or hides the Local Machine admin-rights banner based on current state.
        /// </summary>
        internal void UpdateLocalMachineAdminBanner()
        {
            // Returns early if the banner element is missing, so no grid help text is changed
            // either.
            if (Settings_AdminRightsRequired == null) return;

            // Shows the banner only when all three hold; for example, a non-admin user with a
            // running service never sees it, because the service can write local-machine settings.
            var showBanner = !Config.SharedConfig.IsAdministrator
                          && !Config.Globals.IsServiceAvailable
                          && Config.Globals.SettingCollection.AtLeastOneSettingIsNotWritable;
            if (showBanner)
            {
                // Sets the same text as the grid's accessible help, so assistive tools read why
                // the settings cannot be changed; the else branch clears it again.
                SettingsDataGridLocalMachine.SetAccessibleHelpText(Properties.Resources.Settings_AdminRightsRequired_Text);
                Settings_AdminRightsRequired_Button.Content = Lib.Premium.Properties.Resources.Menu_File_StartService;
                Settings_AdminRightsRequired.Visibility = Visibility.Visible;
            }
            else
            {
                Settings_AdminRightsRequired.Visibility = Visibility.Collapsed;
                SettingsDataGridLocalMachine.SetAccessibleHelpText(null);
            }
        }

        /// <summary>
        /// Keeps the File > Start Service menu visibility in sync with service state changes.
        /// </summary>
        internal void UpdateStartServiceMenuVisibility()
        {
            if (_menuFileStartService == null) return;

            // Shown only while the service is unavailable, since starting it is pointless once it
            // runs.
            var newVisibility = Config.Globals.IsServiceAvailable ? Visibility.Collapsed : Visibility.Visible;
            // Returns before HideSeparators when nothing changed, so repeated service-state
            // notifications do not recompute separators.
            if (_menuFileStartService.Visibility == newVisibility) return;

            _menuFileStartService.Visibility = newVisibility;
            HideSeparators();
        }

        /// <summary>
        /// Shows or hides the Menu_RestartAsAdmin button.
        /// </summary>
        private void ShowOrHideMenuEntries()
        {
            // Noch VOR der Berechnung aufrufen!
            OEM_HideMenuEntries();

            // Shows the restart entry for non-admins; the admin and service check further down can
            // collapse it again.
            if (!Config.SharedConfig.IsAdministrator)
            {
                Menu_RestartAsAdmin.Visibility = Visibility.Visible;
                Menu_View_HideUnaccessibleSettings.Visibility = Visibility.Visible;
            }

            // Menueintraege aus den Settings auslesen und Visibility setzen.
            var menuSettings = new Dictionary<string, bool?>();

            // Stored preferences are only read when the settings manager says menu entries are
            // configured; otherwise the dictionary stays empty and the loop below does nothing.
            if (AppConfig.UserSettingsManager.HasShowMenuEntries)
            {
                if (AppConfig.UserSettingsManager.UserSettings?.MenuVisibility != null)
                {
                    foreach (var setting in AppConfig.UserSettingsManager.UserSettings.MenuVisibility)
                    {
                        // Entries with an empty name are skipped, and for a repeated name the
                        // first entry wins.
                        if (!string.IsNullOrEmpty(setting.Name) && !menuSettings.ContainsKey(setting.Name))
                            menuSettings.Add(setting.Name, setting.Value);
                    }
                }

            }

            foreach (var menuSetting in menuSettings)
            {
                // Only names matching the "Menu_" pattern are looked up, so stored preferences
                // cannot hide arbitrary named elements.
                if (StringEx.IsMatch(menuSetting.Key, "Menu_*"))
                {
                    var control = FindName(menuSetting.Key);

                    if (control != null)
                    {
                        // Only an explicit false hides an entry; true and null both show it. Named
                        // elements that are neither MenuItem nor Button are left untouched.
                        if (control is MenuItem menuItem)
                            menuItem.Visibility = menuSetting.Value != false ? Visibility.Visible : Visibility.Collapsed;
                        else if (control is Button button)
                            button.Visibility = menuSetting.Value != false ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }

            // Hide the HideUnaccessibleSettings menu entry if all settings are writable;
            // Show it if some settings are not writable.
            Menu_View_HideUnaccessibleSettings.Visibility = Config.Globals.SettingCollection.AtLeastOneSettingIsNotWritable ? Visibility.Visible : Visibility.Collapsed;

            // Hide "Restart as Admin".
            if (Config.SharedConfig.IsAdministrator || Config.Globals.IsServiceAvailable)
            {
                // Overrides any stored preference: an administrator, or a user with the service
                // available, never sees "Restart as Admin" even if it is configured as visible.
                Menu_RestartAsAdmin.Visibility = Visibility.Collapsed;
            }

            // Hide "Create System Restore Point"
            // If the start parameter NoSRP is set or neither admin nor service is available - the menu entry needs to be hidden.
            if (AppConfig.StartParameters.NoSRP || (!Config.SharedConfig.IsAdministrator && !Config.Globals.IsServiceAvailable))
            {
                // Both the NoSRP start parameter and missing rights hide the entry, whatever the
                // stored preferences say.
                Menu_Actions_CreateSystemRestorePoint.Visibility = Visibility.Collapsed;
            }

            UpdateLocalMachineAdminBanner();

            // Menu_File_StartService is created in code so it can be shown dynamically
            // when the service is not available.
            _menuFileStartServiceSeparator = new Separator();

            var uacShieldStartService = new Image { Width = 16, Height = 16 };
            // Starts collapsed; UpdateStartServiceMenuVisibility shows it after insertion when the
            // service is unavailable.
            _menuFileStartService = new MenuItem
            {
                Header = Lib.Premium.Properties.Resources.Menu_File_StartService,
                Icon = uacShieldStartService,
                Visibility = Visibility.Collapsed
            };
            _menuFileStartService.Click += Menu_File_StartService_Click;
            // Both inserts use the same index, so the separator ends up just before the new item,
            // and both come before Menu_File_Settings_Separator.
            var separatorIndex = Menu_View.Items.IndexOf(Menu_File_Settings_Separator);
            Menu_View.Items.Insert(separatorIndex, _menuFileStartService);
            Menu_View.Items.Insert(separatorIndex, _menuFileStartServiceSeparator);

            // Apply the UAC shield image to the Start Service MenuItem icon
            try
            {
                // Errors while loading the shield icon are swallowed, so a missing icon leaves the
                // entry without an image but does not stop menu set-up.
                var shield = StockIcons.GetUACShieldImage();
                if (shield?.Source is not null)
                    uacShieldStartService.Source = shield.Source;
            }
            catch { }

            // Runs after insertion, so HideSeparators inside it sees the new item and its
            // separator.
            UpdateStartServiceMenuVisibility();

            // "Why is this bigger..."
            Menu_Help_WhyBigger.Visibility = Visibility.Collapsed;
            Menu_Help_WhyBigger_Separator.Visibility = Visibility.Collapsed;

            // Check for Updates
            Menu_Help_CheckUpdate.Header = Properties.Resources.Menu_Help_CheckUpdateNow;
            // Both fortress mode and the BlueCon flag remove the update check entry entirely.
            if (Config.SharedConfig.IsFortressMode || Config.SharedConfig.IsBlueCon)
            {
                Menu_Help_CheckUpdate.Visibility = Visibility.Collapsed;
            }

            // Called after every individual visibility change above, since each separator depends
            // on the final state of its neighbours.
            HideSeparators();

            // Apply Windows Insider conflict UI (must run after visibility operations
            // to ensure the menu state isn't overwritten)
            InitializeWindowsInsiderMenu();

            // Hide menus with no visible children
            HideEmptyMenus();
        }

        /// <summary>
        /// Hides the separators if their sibling menu entries are hidden.
        /// </summary>
        private void HideSeparators()
        {
            // The Start Service separator shows only when Start Service is visible and at least
            // one of Import or Export is also visible, so the item is set apart from those
            // entries.
            if (_menuFileStartServiceSeparator != null)
            {
                _menuFileStartServiceSeparator.Visibility = _menuFileStartService != null && _menuFileStartService.Visibility == Visibility.Visible ? CheckVisibility(Menu_File_ImportSettings, Menu_File_ExportSettings) : Visibility.Collapsed;
            }

            // Start Service counts as a neighbour here, so this separator stays visible when
            // import and export are both hidden but Start Service is shown.
            Menu_File_Settings_Separator.Visibility = CheckVisibility(Menu_File_ImportSettings, Menu_File_ExportSettings, _menuFileStartService);
            Menu_File_Exit_Separator.Visibility = CheckVisibility(Menu_File_Settings);

            Menu_Actions_ApplyRecommendedSettings_Separator.Visibility = CheckVisibility(Menu_Actions_ApplyRecommendedSettings);
            Menu_Actions_ResetAllSettings_Separator.Visibility = CheckVisibility(Menu_Actions_ResetAllSettings, Menu_Actions_CreateSystemRestorePoint);

            Menu_Help_About_Separator.Visibility = CheckVisibility(Menu_Help_About);
        }

        /// <summary>
        /// Returns Visible if any of up to three items is visible and Collapsed otherwise; null
        /// arguments count as hidden. For example, Import collapsed and Export visible gives
        /// Visible.
        /// </summary>
        private static Visibility CheckVisibility(MenuItem menuItem1, MenuItem? menuItem2 = null, MenuItem? menuItem3 = null)
        {
            if (menuItem1 != null && menuItem1.Visibility == Visibility.Visible) return Visibility.Visible;
            if (menuItem2 != null && menuItem2.Visibility == Visibility.Visible) return Visibility.Visible;
            if (menuItem3 != null && menuItem3.Visibility == Visibility.Visible) return Visibility.Visible;
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Hides top-level menus whose visible children have all been hidden.
        /// </summary>
        private void HideEmptyMenus()
        {
            // Only these four top-level menus are checked; any other top-level menu keeps its
            // visibility.
            var topLevelMenus = new List<MenuItem>
            {
                Menu_File,
                Menu_Actions,
                Menu_View,
                Menu_Help
            };

            foreach (var menu in topLevelMenus)
            {
                var hasVisibleChild = false;
                foreach (var item in menu.Items)
                {
                    // Separators and other non-MenuItem children are ignored, so a menu holding
                    // only separators counts as empty.
                    if (item is MenuItem mi && mi.Visibility == Visibility.Visible)
                    {
                        hasVisibleChild = true;
                        break;
                    }
                }
                // Only ever collapses a menu and never shows it again, so a menu hidden here stays
                // hidden even if a child becomes visible later.
                if (!hasVisibleChild)
                    menu.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hides menu entries if needed.
        /// </summary>
        private void OEM_HideMenuEntries()
        {
            // This runs before the non-administrator check and the stored preferences, so either
            // can make the item visible again. The later admin and service check then decides the
            // final state.
            Menu_RestartAsAdmin.Visibility = Visibility.Collapsed;
        }
    }
}
