using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.WinApp.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.WinApp.UI.Dialogs
{
  /// <summary>
  /// Interaction logic for UndoHistoryDialog.xaml
  /// </summary>
  public partial class UndoHistoryDialog : Window
  {
    #region Constructor

    public UndoHistoryDialog(SettingCollection settingCollection)
    {
      // Checked before InitializeComponent so a null collection fails fast instead of surfacing
      // later when a selection resolves setting names.
      _settingCollection = settingCollection ?? throw new ArgumentNullException(nameof(settingCollection));

      InitializeComponent();
      // Fills the list once on open; roll-back calls this again so the list matches the shortened
      // history.
      LoadEntries();
    }

    #endregion

    #region Enums, Consts, Properties

    private readonly SettingCollection _settingCollection;

    /// <summary>
    /// True when the dialog performed an undo. The caller uses this to
    /// know whether to reload its settings after the dialog closed (the dialog is modal
    /// so the caller cannot observe the undo as it happens).
    /// </summary>
    public bool RollbackPerformed { get; private set; }

    /// <summary>
    /// The result of the most recently performed undo, or null if none has run yet.
    /// </summary>
    public UndoResult LastResult { get; private set; }

    /// <summary>
    /// The currently cached undo entries (already filtered to reversible ones).
    /// </summary>
    private List<UndoEntry> _entries = new();

    /// <summary>
    /// Asks the caller to create a restore point before the roll-back runs. Returns true when
    /// the undo should proceed (restore point created, or the user chose to roll back anyway),
    /// false when the user cancelled the roll-back. A null delegate means no prompt is shown.
    /// </summary>
    public Func<bool>? AskForRestorePoint { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Rebuilds the list from the recorder each time. The index of each item matches its position
    /// in _entries, which roll-back relies on when it sums change counts.
    /// </summary>
    private void LoadEntries()
    {
      EntryListBox.Items.Clear();
      _entries = UndoRecorder.GetUndoableEntries();

      foreach (var entry in _entries)
      {
        // A closed entry is labelled by its closing time, an open one by its start time, converted
        // from UTC for display.
        var when = (entry.ClosedUtc ?? entry.StartedUtc).ToLocalTime();
        var label = entry.ChangeCount == 1
          ? string.Format(Properties.Resources.UndoHistory_Entry_1, when.ToString("g"))
          : string.Format(Properties.Resources.UndoHistory_Entry_N, when.ToString("g"), entry.ChangeCount);

        var source = DescribeSource(entry);
        if (source != null)
        {
          label += "  -  " + source;
        }

        var item = new ListBoxItem
        {
          Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
          Tag = entry,
          Padding = new Thickness(10, 7, 10, 7),
        };

        // The screen-reader name is the same text as the visible label, including the source
        // suffix.
        AutomationProperties.SetName(item, label);
        EntryListBox.Items.Add(item);
      }

      var hasEntries = _entries.Count > 0;
      EntryListBox.Visibility = hasEntries ? Visibility.Visible : Visibility.Collapsed;
      EmptyStateText.Visibility = hasEntries ? Visibility.Collapsed : Visibility.Visible;

      // Any previous selection is gone after a rebuild, so details and the roll-back button reset
      // to the no-selection state.
      ClearDetails();
    }

    /// <summary>
    /// Returns a label only when exactly one source kind is recorded. Mixed, empty or unknown
    /// sources give null and the list shows no suffix.
    /// </summary>
    private static string? DescribeSource(UndoEntry entry)
    {
      if (entry.Sources.Count != 1)
      {
        return null;
      }

      return entry.Sources[0] switch
      {
        UndoSourceKind.SingleToggle => Properties.Resources.UndoSource_SingleToggle,
        UndoSourceKind.RecommendedApply => Properties.Resources.UndoSource_RecommendedApply,
        UndoSourceKind.AllApply => Properties.Resources.UndoSource_AllApply,
        UndoSourceKind.ProfileApply => Properties.Resources.UndoSource_ProfileApply,
        _ => null,
      };
    }

    private void ClearDetails()
    {
      DetailList.ItemsSource = null;
      DetailHeaderText.Text = Properties.Resources.UndoHistory_DetailHeader;
      RollBackButton.IsEnabled = false;
      RollBackButton.ToolTip = Properties.Resources.UndoHistory_RollBack_NoSelection;
      AutomationProperties.SetHelpText(RollBackButton, Properties.Resources.UndoHistory_RollBack_NoSelection);
    }

    private void EntryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (EntryListBox.SelectedItem is not ListBoxItem item || item.Tag is not UndoEntry entry)
      {
        ClearDetails();
        return;
      }

      // Render the change list. We pull the friendly setting name from the resources
      // if the setting still exists in the current catalog version; otherwise we fall back to
      // the raw setting ID so users can still see what would be re-asserted.
      var detailLines = new List<string>();
      foreach (var change in entry.Changes)
      {
        // A null value means the setting was unset, as distinct from off.
        var prevState = change.PreviousValue switch
        {
          null => Properties.Resources.UndoHistory_State_Unset,
          true => Properties.Resources.UndoHistory_State_On,
          false => Properties.Resources.UndoHistory_State_Off,
        };
        var newState = change.NewValue switch
        {
          null => Properties.Resources.UndoHistory_State_Unset,
          true => Properties.Resources.UndoHistory_State_On,
          false => Properties.Resources.UndoHistory_State_Off,
        };

        var resolvedSetting = _settingCollection.ResolveById(change.SettingId);
        // A setting that no longer resolves, or that has no resource string, is shown by its raw
        // ID.
        var settingName = (resolvedSetting != null
          ? Properties.Settings.ResourceManager.GetString(resolvedSetting.SettingID.ToString())
          : null) ?? change.SettingId;

        detailLines.Add(string.Format(Properties.Resources.UndoHistory_Detail_Line, settingName, prevState, newState));
      }

      DetailList.ItemsSource = detailLines;
      DetailHeaderText.Text = string.Format(Properties.Resources.UndoHistory_DetailHeader_Count, entry.ChangeCount);

      // Reflect what the roll back will actually do: it undoes every entry from the top of
      // the list down to and including the selected one. Spelling that out beats a generic
      // tooltip the user has to learn by doing.
      var selectedIndex = EntryListBox.SelectedIndex;
      RollBackButton.IsEnabled = true;
      // The index counts the newer entries above the selection that are also undone. For example,
      // index 3 means three newer entries plus the selected one.
      var rollBackTooltip = selectedIndex switch
      {
        0 => Properties.Resources.UndoHistory_RollBack_Single,
        1 => Properties.Resources.UndoHistory_RollBack_Multiple_1,
        _ => string.Format(Properties.Resources.UndoHistory_RollBack_Multiple, selectedIndex),
      };
      RollBackButton.ToolTip = rollBackTooltip;
      AutomationProperties.SetHelpText(RollBackButton, rollBackTooltip);
    }

    /// <summary>
    /// async void is used as an event handler, so exceptions from UndoThrough are not caught here.
    /// In that case the button stays disabled until the next selection change.
    /// </summary>
    private async void RollBackButton_Click(object sender, RoutedEventArgs e)
    {
      if (EntryListBox.SelectedItem is not ListBoxItem item || item.Tag is not UndoEntry entry)
      {
        return;
      }

      // The roll back is cumulative: every entry from the top of the list down to and
      // including the selected one is undone, newest first. So the confirmation has to cover
      // all of them, not just the highlighted entry - otherwise the user is told about seven
      // changes and then eight happen.
      var selectedIndex = EntryListBox.SelectedIndex;
      // Index 2 undoes entries 0, 1 and 2. With change counts 3, 4 and 1 the confirmation reports
      // 3 entries and 8 changes.
      var entriesToUndo = selectedIndex + 1;
      var changesToUndo = 0;
      for (var i = 0; i < entriesToUndo; i++)
      {
        changesToUndo += _entries[i].ChangeCount;
      }

      var confirmMessage = entriesToUndo == 1
        ? string.Format(Properties.Resources.UndoHistory_Confirm_Single, changesToUndo)
        : string.Format(Properties.Resources.UndoHistory_Confirm_Multiple, entriesToUndo, changesToUndo);

      var confirm = MessageBoxEx.Show(
        confirmMessage,
        Properties.Resources.UndoHistory_Title,
        MessageBoxButton.YesNo,
        MessageBoxImage.Question);

      if (confirm != MessageBoxResult.Yes)
      {
        return;
      }

      // Offer a restore point before undoing. Skipped when no delegate is wired; when the
      // delegate answers false the roll-back is cancelled.
      if (AskForRestorePoint != null && !AskForRestorePoint())
      {
        return;
      }

      // Keep the UI responsive and un-cancellable mid-write. The Task.Run keeps the
      // synchronous registry/policy work off the UI thread.
      RollBackButton.IsEnabled = false;
      EntryListBox.IsEnabled = false;
      try
      {
        using (new WaitCursor())
        {
          // The entry is copied into a local for the closure that runs on the worker thread.
          var capturedEntry = entry;
          LastResult = await Task.Run(() => UndoRecorder.UndoThrough(capturedEntry, _settingCollection));
        }
      }
      finally
      {
        // Only the list is re-enabled. The button stays off until LoadEntries or a new selection
        // sets its state again.
        EntryListBox.IsEnabled = true;
      }

      // Set only after a roll-back completes without throwing.
      RollbackPerformed = true;

      // Reload so the user sees the now-shorter undo history (the entry we just rolled back is gone)
      // without closing the dialog.
      LoadEntries();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    #endregion
  }
}
