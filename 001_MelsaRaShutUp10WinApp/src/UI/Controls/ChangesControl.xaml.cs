/*
 * Shows a banner for settings that differ from a stored recent state and for settings that were
 * enforced, and lets the user accept the current state, restore the stored one or filter the
 * settings grid to changed items. Init must run first to supply the settings manager and the
 * callbacks; ShowChanges then records both counts and shows or hides the whole control. The
 * accept, restore and enforced paths go through UpdateChangeState, which clears the grid filter,
 * can reset change flags and refresh the grid models, and picks which sub-panes to show. Every
 * visibility change goes through ShowPane, which also sets the separator border and calls the tab
 * header callback.
 */
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.WinApp.UI.Controls;

/// <summary>
/// Interaction logic for ChangesControl.xaml
/// </summary>
public partial class ChangesControl : UserControl
{
    /// <summary>
    /// Set only by Init; until then AcceptCurrentState_Click does nothing.
    /// </summary>
    private UserSettingsManager UserSettingsManager = null;
    /// <summary>
    /// Together with EnforcedSettingsCount, holds the counts from the last ShowChanges call, which
    /// UpdateChangeState reads when it picks panes.
    /// </summary>
    private int ChangedSettingsCount = 0;
    private int EnforcedSettingsCount = 0;

    public ChangesControl()
    {
        this.InitializeComponent();
    }

    public void ShowChanges(int changedSettings, int enforcedSettings)
    {
        this.ChangedSettingsCount = changedSettings;
        this.EnforcedSettingsCount = enforcedSettings;

        // The control shows when either count is nonzero; for example 3 changed and 0 enforced
        // shows it and leaves the sub-panes as they are.
        ShowPane(ChangesPane.All, (changedSettings != 0 || enforcedSettings != 0));

        if (enforcedSettings > 0)
        {
            // Zero applied and no reset make UpdateChangeState show the enforced pane, and the
            // Changes pane only if ChangedSettingsCount is above zero.
            UpdateChangeState(0, false);
        }
    }

    private Action UpdateTabHeaderCallback;
    private Action RefreshDataGridViewModelsCallback;

    public void Init(UserSettingsManager userSettingsManager, Action updateTabHeaderCallback, Action refreshDataGridViewModelsCallback = null)
    {
        this.UserSettingsManager = userSettingsManager;
        this.UpdateTabHeaderCallback = updateTabHeaderCallback;
        this.RefreshDataGridViewModelsCallback = refreshDataGridViewModelsCallback;

        // Both acknowledgement panes start hidden; the Changes pane keeps its markup visibility
        // until a state update.
        ShowPane(ChangesPane.AppliedChanges, false);
        ShowPane(ChangesPane.EnforcedChanges, false);
    }

    private void ShowHideChanges_Click(object sender, RoutedEventArgs e)
    {
        // The filter is a static flag on SettingsDataGridControl; the button text is then set to
        // match its new value.
        SettingsDataGridControl.ShowOnlyChangedItems = !SettingsDataGridControl.ShowOnlyChangedItems;

        this.ShowHideChanges.Content = SettingsDataGridControl.ShowOnlyChangedItems ?
                                        Properties.Resources.MainWindow_TrackChanges_HideChanges :
                                        Properties.Resources.MainWindow_TrackChanges_ShowChanges;

        UpdateTabHeaderCallback?.Invoke();
    }

    private void AcceptCurrentState_Click(object sender, RoutedEventArgs e)
    {
        if (this.UserSettingsManager != null)
        {
            // Stores the current registry settings as the new recent state, then clears the change
            // flags with zero applied, so the applied pane stays hidden.
            this.UserSettingsManager.SetAndSaveRecentState(Globals.SettingCollection.GetRegSettings(false));
            UpdateChangeState(0, true);
        }
    }

    private void ResetToPreviousState_Click(object sender, RoutedEventArgs e)
    {
        // Loads a fresh manager from storage instead of using the one passed to Init, so this path
        // does not depend on Init.
        UserSettingsManager userSettingsManager = new();
        userSettingsManager.Load();
        var prevSettings = userSettingsManager.GetRecentState();
        // A null or empty stored state writes nothing and leaves every pane as it is.
        if (prevSettings?.Count > 0)
        {
            // The number of settings actually written decides the acknowledgement text below.
            var cntApplied = App.WriteRegSettingsToSystem(prevSettings, false);
            UpdateChangeState(cntApplied, true);
        }
    }

    private void ShowChangesHelp_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.ShowOnlineHelp(-1);
    }

    private void UpdateChangeState(int countApplied, bool resetChangedComparedToLastStart)
    {
        // Any state update turns the changed-only filter off.
        SettingsDataGridControl.ShowOnlyChangedItems = false;

        if (resetChangedComparedToLastStart == true)
        {
            Globals.SettingCollection.ResetChangedComparedToLastStart();
            this.RefreshDataGridViewModelsCallback?.Invoke();
        }

        // For example, accepting the current state with no enforced settings hides the whole
        // control and skips the pane logic.
        if (countApplied == 0 && this.EnforcedSettingsCount == 0)
        {
            ShowPane(ChangesPane.All, false);
            return;
        }

        ShowPane(ChangesPane.All, true);


        if (countApplied > 0)
        {
            // One applied setting uses the singular resource; 5 fills the plural format string
            // with 5 using the current culture.
            this.AcknowledgeChangesText.Text = countApplied > 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.MainWindow_TrackChanges_ChangesApplied_N, countApplied) : Properties.Resources.MainWindow_TrackChanges_ChangesApplied_1;
            if (Globals.SettingCollection.SystemMustBeRebooted)
            {
                this.AcknowledgeChangesText.Text += " " + Properties.Resources.MainWindow_TrackChanges_ChangesApplied_RebootRequired;
            }
            // The applied acknowledgement takes the place of the Changes pane.
            ShowPane(ChangesPane.Changes, false);
            ShowPane(ChangesPane.AppliedChanges, true);
        }
        else
        {
            // With nothing applied, the Changes pane shows only if there were changed settings.
            ShowPane(ChangesPane.Changes, this.ChangedSettingsCount > 0);
            ShowPane(ChangesPane.AppliedChanges, false);
        }

        if (this.EnforcedSettingsCount > 0)
        {
            // Same singular or plural choice as above, based on the stored enforced count.
            this.AckEnforcedChangesText.Text = this.EnforcedSettingsCount > 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.MainWindow_TrackChanges_EnforcedChangesApplied_N, this.EnforcedSettingsCount) : Properties.Resources.MainWindow_TrackChanges_EnforcedChangesApplied_1;
            if (Globals.SettingCollection.SystemMustBeRebooted)
            {
                this.AckEnforcedChangesText.Text += " " + Properties.Resources.MainWindow_TrackChanges_ChangesApplied_RebootRequired;
            }
            ShowPane(ChangesPane.EnforcedChanges, true);
        }
        else
        {
            ShowPane(ChangesPane.EnforcedChanges, false);
        }
    }

    private enum ChangesPane
    {
        All,
        Changes,
        AppliedChanges,
        EnforcedChanges
    }

    /// <summary>
    /// With checkForControlVisibility set, which the close buttons pass, the whole control hides
    /// once no sub-pane is visible.
    /// </summary>
    private void ShowPane(ChangesPane changesPane, bool visible, bool checkForControlVisibility = false)
        {
        switch (changesPane)
        {
            case ChangesPane.All:
                this.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
                break;
            case ChangesPane.Changes:
                this.Changes.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
                break;
            case ChangesPane.AppliedChanges:
                this.AcknowledgeChanges.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
                break;
            case ChangesPane.EnforcedChanges:
                this.AckEnforcedChanges.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
                break;
        }

        // The border shows only while the Changes or AppliedChanges pane is visible; IsVisible
        // also depends on this control and its parents being shown.
        this.AckEnforcedChangesBorder.Visibility = (this.Changes.IsVisible || this.AcknowledgeChanges.IsVisible) ? Visibility.Visible : Visibility.Hidden;


        if (checkForControlVisibility && this.Changes.IsVisible == false && this.AcknowledgeChanges.IsVisible == false && this.AckEnforcedChanges.IsVisible == false)
        {
            this.Visibility = Visibility.Hidden;
        }

        // Each pane change notifies the tab header, including the two calls made by Init.
        UpdateTabHeaderCallback?.Invoke();
    }

    private void CloseChanges_Click(object sender, RoutedEventArgs e)
    {
        // Closing the Changes pane also turns the grid filter off.
        SettingsDataGridControl.ShowOnlyChangedItems = false;
        ShowPane(ChangesPane.Changes, false, true);
    }

    private void CloseAck_Click(object sender, RoutedEventArgs e)
    {
        ShowPane(ChangesPane.AppliedChanges, false, true);
    }

    private void CloseEnforced_Click(object sender, RoutedEventArgs e)
    {
        ShowPane(ChangesPane.EnforcedChanges, false, true);
    }
}
