/*
 * Exposes a MainWindow to the premium library through IPremiumHost. Its control properties return
 * the window's named controls, and its Action and Func properties return delegates bound to
 * methods of the window or its status bar. Refresh, navigation and message calls pass straight
 * through to the window. RefreshSettings and OnTabChanged also raise this class's two events, so
 * premium code can react to those moments. The only state is the window reference given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.Integration;
using MelsaRa.ShutUp10.WinApp.WinSys;

namespace MelsaRa.ShutUp10.WinApp.Premium;

/// <summary>
/// Hands the main window's controls and actions to the premium library.
/// </summary>
internal class PremiumHostAdapter : IPremiumHost
{
    private readonly MainWindow _mainWindow;

    public PremiumHostAdapter(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
    }

    public event EventHandler<TabChangedEventArgs>? TabChanged;

    public event EventHandler? SettingsRefreshRequested;

    /// <summary>
    /// Each control property reads the window's field on every access rather than caching it, so a
    /// caller gets whatever control the window holds at that time.
    /// </summary>
    public Window MainWindow => _mainWindow;
    public TabControl ScopeTabControl => _mainWindow.TabControl_Scope;
    public Grid MainGrid => _mainWindow.MainGrid;
    public TabItem CurrentUserTab => _mainWindow.TabItem_CurrentUser;
    public TabItem LocalMachineTab => _mainWindow.TabItem_LocalMachine;
    public MenuItem ProfilesMenuItem => _mainWindow.Menu_Profiles;
    public MenuItem EditMenuItem => _mainWindow.Menu_Edit;
    public Separator EditMenuSeparator => _mainWindow.Menu_Edit_Separator;
    public MenuItem ServiceLogMenuItem => _mainWindow.Menu_View_ServiceLog;
    public Separator ServiceLogMenuSeparator => _mainWindow.Menu_View_ServiceLog_Separator;

    /// <summary>
    /// Reading one of these properties only builds a delegate bound to this window's method;
    /// nothing runs until the caller invokes it.
    /// </summary>
    public Action UpdateDeferredModeUI => _mainWindow.UpdateDeferredModeUI;
    /// <summary>
    /// Passing false means the prompt can be skipped: with NoSRP, after a decision earlier in this
    /// session, or when neither administrator rights nor the service are available, the delegate
    /// returns true without asking.
    /// </summary>
    public Func<bool> AskUserToCreateSystemRestorePoint => () => SystemRestorePoint.AskUserToCreateSystemRestorePoint(false);
    public Action<int> UpdateBufferedCount => _mainWindow.StatusBarControl.SetBufferedChanges;
    public Action<string> SetStatusBusy => _mainWindow.StatusBarControl.SetBusyStatus;
    public Action OpenAboutDialog => _mainWindow.OpenAboutDialog;
    public Action OpenOnlineHelp => _mainWindow.OpenOnlineHelp;

    public void RefreshEnforcementInfo() => _mainWindow.RefreshEnforcementInfo();

    public void RefreshProfileDeviationBanner() => _mainWindow.RefreshProfileDeviationBanner();

    public void RefreshSettings()
    {
        _mainWindow.RefreshSettings();
        // The event fires only after the window's own refresh has finished, so its handlers see
        // the refreshed list.
        SettingsRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    public void RefreshSettingDriftHighlighting() => _mainWindow.RefreshSettingDriftHighlighting();

    /// <summary>Shows only the settings that deviate from the active profile.</summary>
    public void NavigateToSettingsShowDrifted()
    {
        // Without a premium manager the window gets an empty ID list rather than null.
        var ids = PremiumGlobals.PremiumManager?.GetProfileDeviations().Select(d => d.SettingId).ToList() ?? new List<string>();
        _mainWindow.NavigateToSettingsDifferences(ids);
    }

    /// <summary>Shows only the settings named in the semicolon-separated codes.</summary>
    public void NavigateToSettingsWithFilter(string settingCodes) => _mainWindow.NavigateToRevertedSettings(settingCodes);

    public void NavigateToSettingsDifferences(List<string> settingIds) => _mainWindow.NavigateToSettingsDifferences(settingIds);

    public MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton buttons, MessageBoxImage icon) =>
        MessageBoxEx.Show(message, title, buttons, icon);

    public void NotifySettingsChanged(IReadOnlyList<string> changedSettingIds) => _mainWindow.NotifySettingsChanged(changedSettingIds);

    public void OnTabChanged(TabItem? removed, TabItem? added)
    {
        // Either tab may be null; the event passes both through unchanged.
        TabChanged?.Invoke(this, new TabChangedEventArgs { PreviousTab = removed, CurrentTab = added });
    }
}
