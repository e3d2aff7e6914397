/*
 * Declares what the host application supplies to the premium library. This covers WPF elements the
 * library can read, callbacks it can invoke, refresh and navigation actions, and a message box. It
 * also includes events the host raises so the library can react to tab changes and refresh
 * requests.
 */
using MelsaRa.ShutUp10.Lib.Premium.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.Lib.Premium.Integration
{
    /// <summary>
    /// Contract between the App and the premium library. The App implements this.
    /// </summary>
    public interface IPremiumHost
    {
        // --- Window hierarchy -------------------------------------------------
        Window MainWindow { get; }
        TabControl ScopeTabControl { get; }
        Grid MainGrid { get; }
        TabItem CurrentUserTab { get; }
        TabItem LocalMachineTab { get; }
        MenuItem ProfilesMenuItem { get; }
        MenuItem EditMenuItem { get; }
        Separator EditMenuSeparator { get; }
        MenuItem ServiceLogMenuItem { get; }
        Separator ServiceLogMenuSeparator { get; }

        // --- UI callbacks -----------------------------------------------------
        Action UpdateDeferredModeUI { get; }
        /// <summary>
        /// Callbacks are exposed as delegate-typed properties, so the library reads the delegate
        /// and invokes it itself; this one returns the user's bool answer.
        /// </summary>
        Func<bool> AskUserToCreateSystemRestorePoint { get; }
        Action<int> UpdateBufferedCount { get; }
        Action<string> SetStatusBusy { get; }
        Action OpenAboutDialog { get; }
        Action OpenOnlineHelp { get; }

        // --- Host actions -----------------------------------------------------
        void RefreshEnforcementInfo();
        void RefreshProfileDeviationBanner();
        void RefreshSettings();
        void RefreshSettingDriftHighlighting();
        void NavigateToSettingsShowDrifted();
        /// <summary>
        /// This one takes setting codes as a single string, whereas NavigateToSettingsDifferences
        /// takes a list of IDs.
        /// </summary>
        void NavigateToSettingsWithFilter(string settingCodes);
        void NavigateToSettingsDifferences(List<string> settingIds);
        MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton buttons, MessageBoxImage icon);

        /// <summary>
        /// Notifies the shell that setting states changed.
        /// </summary>
        void NotifySettingsChanged(IReadOnlyList<string> changedSettingIds);

        /// <summary>
        /// Host-raised events that the library can subscribe to.
        /// </summary>
        event EventHandler<TabChangedEventArgs> TabChanged;
        event EventHandler SettingsRefreshRequested;
    }
}
