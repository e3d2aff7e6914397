using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using MelsaRa.License.RegWizardLib.UI.Controls;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Logic;
using MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs;
using MelsaRa.ShutUp10.Lib.Premium.UI.Main;
using MelsaRa.ShutUp10.Lib.Premium.UI.Controls;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.Native;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.ShutUp10.Lib.Premium.Integration
{
    /// <summary>
    /// Kapselt alle Premium-spezifischen Funktionen und Initialisierungen.
    /// </summary>
    public class PremiumIntegrationManager
    {
        private readonly IPremiumHost _host;
        private TabItem _tabItemPremiumOverview;
        private PremiumOverviewTab _premiumOverviewTabControl;
        private LogDialog _logDialog;
        private OnboardingScreen _onboardingScreen;
        private TabItem _tabItemOnboarding;

        // Helper-Property für einfacheren Zugriff auf den globalen Profil-Manager
        private CustomProfileManager _customProfileManager => PremiumGlobals.CustomProfileManager;

        public bool IsOnboardingActive => _onboardingScreen != null;

        /// <summary>
        /// The profile manager the host's monitor pass re-applies settings through.
        /// </summary>
        public CustomProfileManager ProfileManager => _customProfileManager;

        public NativeNotifyIcon TaskbarIcon => _premiumOverviewTabControl?.TaskbarIcon;
        public TrialBar2Control TrialBarControl => _premiumOverviewTabControl?.TrialBarControl;

        public void MinimizeToTrayFromClosing() => _premiumOverviewTabControl?.MinimizeToTrayFromClosing();

        public void SignalSilentShutdown()
        {
            // Setting IsExiting marks the tray icon as exiting; without a tray icon there is
            // nothing to flag.
            if (_premiumOverviewTabControl?.TaskbarIcon != null)
                _premiumOverviewTabControl.TaskbarIcon.IsExiting = true;
        }

        public PremiumIntegrationManager(IPremiumHost host, ResourceManager resourceManager)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            // The resource manager is stored in a static field of LogEntryViewModel, so the last
            // manager created sets it for every log entry.
            LogEntryViewModel._settingsResourceManager = resourceManager ?? throw new ArgumentNullException(nameof(resourceManager));
        }

        /// <summary>
        /// Initialisiert alle Premium-Komponenten.
        /// Sollte im MainWindow-Konstruktor aufgerufen werden.
        /// </summary>
        public void Initialize()
        {
            // Setze ProfilesEnabled auf true für Premium
            AppConfig.ProfilesEnabled = true;

            // Register Callback für Profiles-Tab aktualisieren wenn setting angewendet wird
            Engine.Config.Globals.OnSettingApplied = () => CheckProfileStateAfterSettingChange();

            // Keep an existing per-user autostart entry pointing at this program
            AutostartManager.EnsureAutostartEnabled();

            // Initialize service status tracking
            InitializeServiceStatus();

            // Premium-Übersichtstab IMMER hinzufügen
            InitializePremiumOverviewTab();

            // UI-Elemente initialisieren (Onboarding + Premium-Tab Sichtbarkeit)
            InitializeOnboarding();

            // This must run after the overview tab and onboarding are set up, because onboarding
            // can call CompleteOnboarding, which reads the overview tab.
            InitializeCustomProfileManager();

            // Tray-Icon immer initialisieren - unabhängig von Lizenzstatus
            InitializeTrayIcon();
        }

        /// <summary>
        /// Initializes the service status tracking.
        /// </summary>
        private void InitializeServiceStatus()
        {
        }

        /// <summary>
        /// Updates the service status text field.
        /// </summary>
        public void UpdateServiceStatus(dynamic statusBarControl)
        {
            // The status bar is dynamic, so SetServiceConnectedStatus is bound at runtime and a
            // missing member fails only when called.
            if (statusBarControl == null)
                return;

            // Three cases: service connected, no service but running as admin, and no service
            // without admin rights, each with its own status text.
            if (Engine.Config.Globals.IsServiceAvailable)
            {
                // Service connected
                statusBarControl.SetServiceConnectedStatus(Properties.Resources.PE_ServiceStatusConnected);
            }
            else if (UserRole.IsAdministrator)
            {
                // Service not connected, but we're running as administrator (normal operation)
                statusBarControl.SetServiceConnectedStatus(Properties.Resources.PE_ServiceStatusNotConnected_Admin);
            }
            else
            {
                // Service not connected and not running as administrator (warning)
                statusBarControl.SetServiceConnectedStatus(Properties.Resources.PE_ServiceStatusNotConnected_NoAdmin);
            }
        }

        public void RefreshServiceDependentUi() =>
            _premiumOverviewTabControl?.UpdateEnforcementControlsEnabledState();


        private void InitializePremiumOverviewTab()
        {
            // Tab-Control aus dem Host abfragen
            var scopeTabControl = _host.ScopeTabControl;
            // Without a tab host, neither the overview tab nor the tray icon, which depends on it,
            // is created.
            if (scopeTabControl == null)
                return;

            // Premium-Übersichtstab als ERSTEN Tab hinzufügen (vor allen anderen Tabs)
            _premiumOverviewTabControl = new PremiumOverviewTab();

            _tabItemPremiumOverview = new TabItem
            {
                Header = Properties.Resources.Tab_PremiumOverview,
                Style = (Style)_host.MainWindow.FindResource("DefaultTabItemStyle"),
                Content = _premiumOverviewTabControl
            };

            // Tab an erster Position einfügen (Index 0)
            scopeTabControl.Items.Insert(0, _tabItemPremiumOverview);

            // Premium-Übersichtstab setzen als ausgewählt (erste Seite beim Start)
            scopeTabControl.SelectedItem = _tabItemPremiumOverview;
            // Set the navigation callback for the RecallTerminator status control
            RecallTerminatorStatusControl.NavigateToRecallTerminatorTab = () =>
            {
                try
                {
                    // Find the RecallTerminator TabItem and select it
                    foreach (var item in _host.ScopeTabControl.Items)
                    {
                        // The RecallTerminator tab is found by its Name; if no tab has that name,
                        // the selection stays as it is.
                        if (item is TabItem tabItem && tabItem.Name == "TabItem_RecallTerminator")
                        {
                            _host.ScopeTabControl.SelectedItem = tabItem;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Navigation errors are only logged, so a click in the status control never
                    // ends in an exception.
                    Internals.Log?.Debug($"Failed to navigate to RecallTerminator tab: {ex.Message}");
                }
            };
        }

        /// <summary>
        /// Öffnet den Log-Dialog (nicht-modal).
        /// </summary>
        public void OpenLogDialog()
        {
            var mainWindow = _host.MainWindow;
            // Restore mode is checked once, before any branch, so both the reuse and the create
            // path decide on the same window state.
            bool restoreMode = mainWindow.WindowState == WindowState.Minimized;

            // Bereits offen → nach vorne holen statt einen zweiten Dialog zu öffnen.
            if (_logDialog != null)
            {
                // Only in restore mode with a still-owned dialog is the owner dropped and the
                // window shown normally, so an existing dialog can come forward while the main
                // window stays minimized.
                if (restoreMode && _logDialog.Owner != null)
                {
                    // Besteht noch eine nicht-modale Bindung ans minimierte Hauptfenster,
                    // kann das Dialog-HWND nicht restauriert werden; Bindung lösen.
                    _logDialog.Owner = null;
                    var dlgHandle = new WindowInteropHelper(_logDialog).Handle;
                    if (dlgHandle != IntPtr.Zero)
                        NativeMethods.ShowWindow(dlgHandle, NativeMethods.SW.SHOWNORMAL);
                }

                if (_logDialog.WindowState == WindowState.Minimized)
                    _logDialog.WindowState = WindowState.Normal;

                _logDialog.Activate();
                _logDialog.ForceToForeground();
                return;
            }

            var dialog = new LogDialog();

            // Owner nur setzen, wenn das Hauptfenster nicht minimiert ist.
            // Vom Tray geöffnet (Hauptfenster versteckt) wird der Dialog
            // auf dem Monitor unter dem Mauszeiger zentriert.
            dialog.Owner = restoreMode ? null : mainWindow;
            // Manual placement is used when the main window is hidden or minimized, because
            // centering on an owner makes no sense without a visible owner.
            if (!mainWindow.IsVisible || restoreMode)
            {
                dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                // Centering waits for SourceInitialized because the window handle and its size in
                // pixels exist only from then on.
                dialog.SourceInitialized += (_, _) => CenterOnCursorMonitor(dialog);
            }

            // Clearing the field on Closed lets the next call create a new dialog instead of
            // reusing a closed window.
            dialog.Closed += (_, _) => _logDialog = null;
            dialog.Show();
            // The field is set after Show, so a Closed raised during Show would leave it pointing
            // at the closed dialog.
            _logDialog = dialog;
            _logDialog.ForceToForeground();
        }

        /// <summary>
        /// Centers the window on the monitor under the mouse cursor and clamps it into the visible work area.
        /// </summary>
        private static void CenterOnCursorMonitor(Window window)
        {
            try
            {
                var handle = new WindowInteropHelper(window).Handle;
                // Without a handle or window rectangle there is nothing to move, so the window
                // keeps its position.
                if (handle == IntPtr.Zero ||
                    !NativeMethods.GetWindowRect(handle, out var rect))
                    return;

                var area = System.Windows.Forms.Screen
                    .FromPoint(System.Windows.Forms.Control.MousePosition)
                    .WorkingArea;

                int width = rect.Right - rect.Left;
                int height = rect.Bottom - rect.Top;
                // Math.Max keeps a window larger than the work area at the area's left or top edge
                // instead of pushing it off-screen; e.g. area width 1920 and window width 800 give
                // left = area.Left + 560.
                int left = area.Left + Math.Max(0, (area.Width - width) / 2);
                int top = area.Top + Math.Max(0, (area.Height - height) / 2);

                NativeMethods.MoveWindow(handle, left, top, width, height, false);
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug($"Error centering log dialog on the cursor monitor: {ex.Message}");
            }
        }

        private void InitializeCustomProfileManager()
        {
            // These globals replace any earlier instances; the _customProfileManager property
            // always reads the current one.
            PremiumGlobals.CustomProfileManager = new CustomProfileManager(AppConfig.UserSettingsManager);
            PremiumGlobals.ActiveProfile = new ActiveProfileState(AppConfig.UserSettingsManager);
            PremiumGlobals.ExternalChanges = new ExternalChangeTracker(AppConfig.UserSettingsManager);

            // Migrate legacy baselines before any deviation read or user change runs.
            PremiumGlobals.ActiveProfile.MigrateLegacyBaseline();

            // Menü-Einträge sichtbar machen (Premium startet unsichtbar)
            if (_host.ProfilesMenuItem != null)
            {
                _host.ProfilesMenuItem.Visibility = Visibility.Visible;

                // Alle Profil-Menüeinträge sichtbar machen
                foreach (var item in _host.ProfilesMenuItem.Items)
                {
                    if (item is MenuItem mi)
                    {
                        // Nur die Profil-Einträge (nicht Separatoren)
                        if (mi.Name == "Menu_Profiles_ManageProfiles" ||
                            mi.Name == "Menu_Profiles_SaveCurrentSettings")
                        {
                            mi.Visibility = Visibility.Visible;
                        }
                    }
                }
            }

            // Service Log Menüeintrag für Premium sichtbar machen
            if (_host.ServiceLogMenuItem != null)
            {
                _host.ServiceLogMenuItem.Visibility = Visibility.Visible;
            }

            if (_host.ServiceLogMenuSeparator != null)
            {
                _host.ServiceLogMenuSeparator.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Aktualisiert die Service-Status-Anzeige im Premium-Übersichtstab.
        /// </summary>
        public void RefreshPremiumOverviewTab()
        {
            _premiumOverviewTabControl?.RefreshTab();
        }

        /// <summary>
        /// Prüft den Profil-Status nachdem eine Setting angewendet wurde (Setting Applied):
        /// aktualisiert den Baseline für die Nutzeränderung und die Statusanzeige.
        /// </summary>
        public void CheckProfileStateAfterSettingChange()
        {
            _premiumOverviewTabControl?.UpdateBaselineForUserChange();
            _premiumOverviewTabControl?.UpdateStatusVisualization();
        }

        public void UpdateDeferredModeUI() => _host.UpdateDeferredModeUI?.Invoke();

        public void RefreshEnforcementInfo() => _host.RefreshEnforcementInfo();

        public void RefreshProfileDeviationBanner() => _host.RefreshProfileDeviationBanner();

        public void ApplyCustomProfileAsBaseline(string profileId) => _premiumOverviewTabControl?.ApplyCustomProfileAsBaseline(profileId);

        public List<ProfileDeviation> GetProfileDeviations() =>
            _premiumOverviewTabControl?.GetProfileDeviations() ?? new List<ProfileDeviation>();

        public Dictionary<string, bool?> GetProfileBaseline() =>
            _premiumOverviewTabControl?.GetEffectiveBaseline()
            ?? new Dictionary<string, bool?>(StringComparer.Ordinal);

        /// <summary>
        /// Records as outside changes the monitored settings whose state has left the monitor
        /// baseline, so the deviation banner and dialog can date them. A null baseline (none taken
        /// yet) records nothing.
        /// </summary>
        public void EvaluateProfileDeviations(SettingsScope scope, Dictionary<string, bool?> monitorBaseline)
        {
            var settingCollection = Globals.SettingCollection;
            if (monitorBaseline == null || settingCollection == null)
                return;

            var changedIds = settingCollection
                .Where(s => (scope == SettingsScope.AllUsers || s.IsForCurrentUser) && s.MonitorChanges.HasValue
                            && monitorBaseline.TryGetValue(s.ID, out var expected) && expected.HasValue && s.MonitorChanges != expected)
                .Select(s => s.ID)
                .ToList();

            if (changedIds.Count > 0)
                RecordExternalChanges(changedIds);
        }

        /// <summary>
        /// Declares premium changes the Core app made to the system as external,
        /// so they are not judged a deviation (or get reverted).
        /// </summary>
        public void RecordExternalChanges(IReadOnlyList<string> changedSettingIds) =>
            _premiumOverviewTabControl?.RecordExternalChanges(changedSettingIds);

        public void ShowProfileDeviationsDialog(Window owner = null)
        {
            var manager = PremiumGlobals.CustomProfileManager;
            var settings = Globals.SettingCollection;
            if (manager == null || settings == null)
                return;

            var dialog = new ProfileDeviationsDialog(manager, settings)
            {
                Owner = owner ?? _host.MainWindow
            };
            dialog.ShowDialog();
            // The settings and banner are refreshed after the modal dialog closes, because it may
            // have changed settings.
            _host.RefreshSettings();
            RefreshProfileDeviationBanner();
        }

        /// <summary>
        /// Aktualisiert die Anzeige der Einstellungen.
        /// </summary>
        public void RefreshSettings()
        {
            _host.RefreshSettings();
        }

        public void RefreshSettingsDataGrid() => _host.RefreshSettingDriftHighlighting();

        public void NavigateToSettingsShowDrifted() => _host.NavigateToSettingsShowDrifted();

        public void NavigateToSettingsWithFilter(string settingCodes) =>
            _host.NavigateToSettingsWithFilter(settingCodes);

        public void NavigateToSettingsDifferences(List<string> settingIds) =>
            _host.NavigateToSettingsDifferences(settingIds);

        public void NotifySettingsEnforced(IReadOnlyList<string> enforcedSettingIds) =>
            _host.NotifySettingsChanged(enforcedSettingIds);

        public void FinishMassSettings(int? counter, int refusedByWindows = 0)
        {
            _host.RefreshSettings();

            string message;
            // A negative counter means the apply run failed; a null counter means a reset, and
            // both branches skip the counted success texts. Comparing a null int? with 0 is false,
            // so null reaches the else branch.
            if (counter < 0)
            {
                _host.ShowMessageBox(Properties.Resources.Application_Msg_ApplySettings_Error,
                    Engine.Config.SharedGlobals.ProductNameLong,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else
            {
                if (!counter.HasValue)
                    message = Properties.Resources.Application_Msg_ApplySettings_Reset;
                else if (counter == 0)
                    message = refusedByWindows > 0 ? string.Empty : Properties.Resources.Application_Msg_ApplySettings_Success_0;
                else if (counter == 1)
                    message = Properties.Resources.Application_Msg_ApplySettings_Success_1;
                else
                    message = string.Format(Properties.Resources.Application_Msg_ApplySettings_Success_N, counter);

                // Settings refused by Windows get their own note.
                if (refusedByWindows > 0)
                {
                    string note = refusedByWindows == 1
                        ? Properties.Resources.Application_Msg_ApplySettings_Refused_1
                        : string.Format(Properties.Resources.Application_Msg_ApplySettings_Refused_N, refusedByWindows);
                    // When the count message is empty (nothing applied, some refused), the note
                    // stands alone instead of following two blank lines.
                    message = message.Length == 0 ? note : message + Environment.NewLine + Environment.NewLine + note;
                }

                _host.ShowMessageBox(message,
                    Engine.Config.SharedGlobals.ProductNameLong,
                    MessageBoxButton.OK,
                    refusedByWindows > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Gibt den Premium-Lizenztext für Dialoge zurück.
        /// </summary>
        public static string GetLicenseText()
        {
            // Resources.About_Copyright_OEM aus diesem Projekt.
            return Properties.Resources.About_Copyright_OEM;
        }

        /// <summary>
        /// Initializes the tray icon via the Premium overview tab, using the host's
        /// main window and its About/online-help callbacks.
        /// </summary>
        private void InitializeTrayIcon()
        {
            if (_premiumOverviewTabControl == null)
                return;

            // Delegate to PremiumOverviewTab for tray icon lifecycle management.
            if (_host.OpenAboutDialog != null && _host.OpenOnlineHelp != null)
            {
                // The tray icon needs both the About and the online-help callbacks; if either is
                // missing, no tray icon is created.
                _premiumOverviewTabControl.InitializeTrayIcon(_host.MainWindow,
                    _host.OpenAboutDialog,
                    _host.OpenOnlineHelp);
            }
        }

        #region Onboarding

        private void InitializeOnboarding()
        {
            var scopeTabControl = _host.ScopeTabControl;
            if (scopeTabControl == null) return;

            // Onboarding anzeigen wenn noch nie abgeschlossen
            var needsOnboarding = !AppConfig.UserSettingsManager.UserSettings.HasCompletedInitialSetup;

            // Onboarding runs only once; after it is finished or skipped, HasCompletedInitialSetup
            // stays true and this returns at once.
            if (!needsOnboarding)
                return;

            // Sind die empfohlenen Einstellungen bereits alle angewendet, ist kein Onboarding nötig
            var settingCollection = Globals.SettingCollection;
            // If all recommended settings are already in place, setup is marked done and saved
            // without ever showing the onboarding tab.
            if (settingCollection != null && settingCollection.AreAllSettingsApplied(RecommendationType.Recommended))
            {
                AppConfig.UserSettingsManager.UserSettings.HasCompletedInitialSetup = true;
                AppConfig.UserSettingsManager.Save();
                return;
            }

            // Onboarding-Tab erstellen
            _onboardingScreen = new OnboardingScreen();
            _onboardingScreen.ApplyRecommendedRequested += OnboardingScreen_ApplyRecommended;
            _onboardingScreen.ReviewSettingsRequested += OnboardingScreen_ReviewSettings;

            _tabItemOnboarding = new TabItem
            {
                Header = Properties.Resources.Onboarding_TabHeader,
                Style = (Style)_host.MainWindow.FindResource("DefaultTabItemStyle"),
                Content = _onboardingScreen
            };

            // Onboarding als ERSTEN Tab einfügen und auswählen
            scopeTabControl.Items.Insert(0, _tabItemOnboarding);
            // Onboarding is inserted at index 0 after the overview tab, so it comes before it and
            // takes the selection from it.
            scopeTabControl.SelectedItem = _tabItemOnboarding;

            // Premium-Tab verstecken solange Onboarding aktiv ist
            if (_tabItemPremiumOverview != null)
                _tabItemPremiumOverview.Visibility = Visibility.Collapsed;
        }

        private void OnboardingScreen_ApplyRecommended(object sender, EventArgs e)
        {
            var settingCollection = Globals.SettingCollection;
            if (settingCollection == null) return;

            using (UndoRecorder.BeginOperation(UndoSourceKind.RecommendedApply))
            using (new WaitCursor())
            {
                // Recommended settings are applied first so that the active profile set next
                // matches the system state.
                settingCollection.SetEnabled(RecommendationType.Recommended, true);

                // Align the active profile with what was just applied,
                // otherwise a freshly pristine config would start as deviated/unassigned.
                PremiumGlobals.ActiveProfile?.SetAppliedDefaultProfile(
                    ActiveProfileState.DefaultTypeRecommendedOnly, ActiveProfileOrigin.Wizard);

                // Ensure that Profile Enforcement is enabled by default,
                // so the settings are maintained by the background service.
                if (GlobalServiceManager.IsServiceAvailable())
                {
                    bool isEnforcementEnabled = Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled ?? false;
                    // Enforcement that is already on is left untouched, so no extra service call
                    // or settings reload is made.
                    if (!isEnforcementEnabled)
                    {
                        // Activate enforcement in the background service
                        GlobalServiceManager.SetProfileEnforcement(true);

                        // Reload global settings in the UI so the toggle in PremiumOverviewTab reflects the new state
                        Globals.GlobalSettingsManager?.Load();
                    }
                }
            }

            // Onboarding abschließen
            CompleteOnboarding();

            // Erfolgsmeldung anzeigen
            _host.ShowMessageBox($"{Properties.Resources.Onboarding_Success_Title}\n{Properties.Resources.Onboarding_Success_Subtitle}",
                Engine.Config.SharedGlobals.ProductNameLong,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void OnboardingScreen_ReviewSettings(object sender, EventArgs e)
        {
            CompleteOnboarding();
        }

        /// <summary>
        /// Setzt HasCompletedInitialSetup, entfernt den Onboarding-Tab
        /// und zeigt den Premium-Tab an.
        /// </summary>
        private void CompleteOnboarding()
        {
            AppConfig.UserSettingsManager.UserSettings.HasCompletedInitialSetup = true;
            // The flag is saved before the UI changes, so setup counts as done even if a later
            // step throws.
            AppConfig.UserSettingsManager.Save();

            // Onboarding-Tab entfernen
            if (_tabItemOnboarding != null)
                _host.ScopeTabControl?.Items.Remove(_tabItemOnboarding);

            // Premium-Tab wieder anzeigen
            if (_tabItemPremiumOverview != null)
            {
                _tabItemPremiumOverview.Visibility = Visibility.Visible;
                if (_host.ScopeTabControl != null)
                    _host.ScopeTabControl.SelectedItem = _tabItemPremiumOverview;
            }

            // Deviation check - after onboarding the user expects an up-to-date picture
            _premiumOverviewTabControl?.PerformStartupSyncCheck();

            // Settings-Anzeige aktualisieren (nach Profil-Anwendung)
            _host.RefreshSettings();


            // Cleanup
            if (_onboardingScreen != null)
            {
                // The handlers are removed and the fields cleared so IsOnboardingActive becomes
                // false and a second click cannot finish setup twice.
                _onboardingScreen.ApplyRecommendedRequested -= OnboardingScreen_ApplyRecommended;
                _onboardingScreen.ReviewSettingsRequested -= OnboardingScreen_ReviewSettings;
                _onboardingScreen = null;
            }
            _tabItemOnboarding = null;
        }

        #endregion

        /// <summary>
        /// Räumt Premium-spezifische Ressourcen auf.
        /// </summary>
        public void Cleanup()
        {
            // Tray-Icon aufräumen - verhindert Handle-Leaks.
            _premiumOverviewTabControl?.DisposeTrayIcon();

            // Closing the log dialog raises Closed, which clears _logDialog.
            _logDialog?.Close();
        }

        public bool AskUserToCreateSystemRestorePoint()
        {
            // With no host or no callback the answer is true, so a restore point is created by
            // default.
            return _host?.AskUserToCreateSystemRestorePoint?.Invoke() ?? true; // Default: erstellen wenn kein Host vorhanden
        }

        public void UpdateBufferedCount(int count)
        {
            _host?.UpdateBufferedCount?.Invoke(count);
        }

        public void SetStatusBusy(string message)
        {
            _host?.SetStatusBusy?.Invoke(message);
        }

        public void RefreshPremiumLogTab()
        {
            // Live refresh of the open log dialog.
            _logDialog?.RefreshLogEntries();
        }

        public void SwitchToPremiumLogTab()
        {
            OpenLogDialog();
        }
    }
}
