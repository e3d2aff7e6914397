/*
 * Runs the main window's Actions menu, undo, search filter and help/about handlers. Every batch
 * action runs the same sequence: it returns early if a batch is already running, asks about a
 * restore point, opens an undo scope, locks the UI, runs the engine call on the thread pool with
 * status-bar progress and a fresh cancellation token, then in a finally block clears progress,
 * unlocks, and disposes and clears the token source. After that it reports counts, refreshes the
 * view and may offer a reboot. Search runs through ApplySearch, which checks both setting scopes
 * before it touches the grids, may offer to turn on ID display, and then selects the tab that has
 * hits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using static MelsaRa.Shared.Lib.UI.Dialogs.AboutDialog.Parameters;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.WinApp.UI.Controls;
using MelsaRa.ShutUp10.WinApp.UI.Dialogs;
using MelsaRa.ShutUp10.WinApp.WinSys;
using Application = System.Windows.Application;
using MelsaRa.ShutUp10.WinApp.ViewModel;

namespace MelsaRa.ShutUp10.WinApp
{
    public partial class MainWindow : Window
    {
        #region Events

        /// <summary>
        /// Applies every setting of type RecommendedAndLimited. Being async void, any exception
        /// from the awaited work reaches the WPF dispatcher rather than a caller.
        /// </summary>
        private async void Menu_Actions_ApplyRecommendedAndLimitedSettings_Click(object sender, RoutedEventArgs e)
        {
            // This is checked before the restore-point prompt, so a second click during a batch
            // does nothing and asks nothing.
            if (_isBatchOperationRunning) return;
            if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint()) return;

            // The scope is tagged RecommendedApply so the Undo menu can name this trigger later
            // (see DescribeUndoSource). The outer finally disposes it even when the batch throws.
            var undoScope = Lib.Engine.Logic.UndoRecorder.BeginOperation(
                Lib.Engine.Logic.UndoSourceKind.RecommendedApply);
            try
            {
                SetBatchLock(true);
                // The token source is kept in the field for the window and also in a local. The
                // lambda captures the local, and the field is set to null in the finally below.
                _batchCancellationTokenSource = new CancellationTokenSource();
                var cts = _batchCancellationTokenSource;
                var progress = CreateBatchProgress(Properties.Resources.StatusBar_BatchProgress_Applying);
                int appliedCount = 0, refusedCount = 0;
                try
                {
                    (appliedCount, refusedCount) = await System.Threading.Tasks.Task.Run(() =>
                    {
                        int applied = Lib.Engine.Config.Globals.SettingCollection.SetEnabled(
                            Lib.Engine.Logic.RecommendationType.RecommendedAndLimited, true, progress, cts.Token);
                        // The refused count is read inside the same worker lambda, straight after
                        // SetEnabled returns, and is paired with the applied count.
                        return (applied, Lib.Engine.Config.Globals.LastBatchRefusedCount);
                    });
                }
                finally
                {
                    // These steps run on success, failure or cancellation. Without them the UI
                    // would stay locked and the progress bar would keep its last value.
                    StatusBarControl.SetBatchProgress(0, 0);
                    SetBatchLock(false);
                    cts.Dispose();
                    _batchCancellationTokenSource = null;
                }
                // This is reached only when the awaited work did not throw. An exception skips the
                // summary and the reboot check, but the undo scope is still disposed.
                FinishMassSettings(appliedCount, refusedCount);
                // The reboot prompt is shown only when the collection reports a reboot need that
                // does not come from a policy.
                if (Lib.Engine.Config.Globals.SettingCollection.HasNonPolicyRebootRequired)
                {
                    RebootSystemDialog.ShowNonPolicyRebootDialogIfNeeded();
                }
            }
            finally
            {
                // BeginOperation may return null, so the scope is disposed through the
                // null-conditional operator.
                undoScope?.Dispose();
            }
        }

        /// <summary>
        /// Same sequence as the recommended handler, but it enables settings of
        /// RecommendationType.All and tags the undo scope AllApply.
        /// </summary>
        private async void Menu_Actions_ApplyAllSettings_Click(object sender, RoutedEventArgs e)
        {
            if (_isBatchOperationRunning) return;
            if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint()) return;

            var undoScope = Lib.Engine.Logic.UndoRecorder.BeginOperation(
                Lib.Engine.Logic.UndoSourceKind.AllApply);
            try
            {
                SetBatchLock(true);
                _batchCancellationTokenSource = new CancellationTokenSource();
                var cts = _batchCancellationTokenSource;
                var progress = CreateBatchProgress(Properties.Resources.StatusBar_BatchProgress_Applying);
                int appliedCount = 0, refusedCount = 0;
                try
                {
                    (appliedCount, refusedCount) = await System.Threading.Tasks.Task.Run(() =>
                    {
                        int applied = Lib.Engine.Config.Globals.SettingCollection.SetEnabled(
                            Lib.Engine.Logic.RecommendationType.All, true, progress, cts.Token);
                        return (applied, Lib.Engine.Config.Globals.LastBatchRefusedCount);
                    });
                }
                finally
                {
                    StatusBarControl.SetBatchProgress(0, 0);
                    SetBatchLock(false);
                    cts.Dispose();
                    _batchCancellationTokenSource = null;
                }
                FinishMassSettings(appliedCount, refusedCount);
                if (Lib.Engine.Config.Globals.SettingCollection.HasNonPolicyRebootRequired)
                {
                    RebootSystemDialog.ShowNonPolicyRebootDialogIfNeeded();
                }
            }
            finally
            {
                undoScope?.Dispose();
            }
        }

        /// <summary>
        /// Confirms first, then resets all settings to factory state. Here the restore-point prompt
        /// comes before the running-batch check, and the undo scope is disposed by the using
        /// declaration at the end of the method.
        /// </summary>
        private async void Menu_Actions_ResetAllSettings_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxEx.Show(Properties.Resources.Application_Msg_ResetAll, Properties.Resources.MainWindow_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint()) return;
                if (_isBatchOperationRunning) return;

                // The ResetAll source is not in DescribeUndoSource's switch, so the undo menu
                // shows a generic header for this entry.
                using var undoScope = Lib.Engine.Logic.UndoRecorder.BeginOperation(
                    Lib.Engine.Logic.UndoSourceKind.ResetAll);
                SetBatchLock(true);
                _batchCancellationTokenSource = new CancellationTokenSource();
                var cts = _batchCancellationTokenSource;
                var progress = CreateBatchProgress(Properties.Resources.StatusBar_BatchProgress_Resetting);
                // Both counts are definitely assigned: if the awaited task throws, the method
                // leaves through the finally without reaching their use.
                int appliedCount, refusedCount;
                try
                {
                    (appliedCount, refusedCount) = await System.Threading.Tasks.Task.Run(() =>
                    {
                        int applied = Lib.Engine.Config.Globals.SettingCollection.ResetToFactory(
                            Lib.Engine.Logic.RecommendationType.All, progress, cts.Token);
                        return (applied, Lib.Engine.Config.Globals.LastBatchRefusedCount);
                    });
                }
                finally
                {
                    StatusBarControl.SetBatchProgress(0, 0);
                    SetBatchLock(false);
                    cts.Dispose();
                    _batchCancellationTokenSource = null;
                }

                // A non-negative count is passed to FinishMassSettings as null, and only a
                // negative count is forwarded. For example, 12 becomes null and -1 stays -1.
                FinishMassSettings(appliedCount >= 0 ? null : appliedCount, refusedCount);
                if (Lib.Engine.Config.Globals.SettingCollection.HasNonPolicyRebootRequired)
                {
                    RebootSystemDialog.ShowNonPolicyRebootDialogIfNeeded();
                }
            }
        }

        /// <summary>
        /// Passing showMessageEvenIfNotNeeded true makes this explicit menu command show a message
        /// even when the helper decides no restore point is needed.
        /// </summary>
        private void Menu_Actions_CreateSystemRestorePoint_Click(object sender, RoutedEventArgs e)
        {
            SystemRestorePoint.AskUserToCreateSystemRestorePoint(showMessageEvenIfNotNeeded: true);
        }

        /// <summary>
        /// Opens the history dialog modally over this window and gives it the restore-point prompt
        /// as a callback, so a rollback started inside the dialog can ask first.
        /// </summary>
        private void Menu_Actions_UndoHistory_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new UndoHistoryDialog(MelsaRa.ShutUp10.Lib.Engine.Config.Globals.SettingCollection)
            {
                Owner = this,
                AskForRestorePoint = () => SystemRestorePoint.AskUserToCreateSystemRestorePoint(showMessageEvenIfNotNeeded: false),
            };
            dlg.ShowDialog();
            // Closing the dialog without a rollback leaves the view and messages untouched.
            if (!dlg.RollbackPerformed)
                return;

            // The settings-applied hook fires only when at least one setting was restored, which
            // matches the Undo Last Session handler.
            if (dlg.LastResult.Restored > 0)
                MelsaRa.ShutUp10.Lib.Engine.Config.Globals.OnSettingApplied?.Invoke();
            RefreshSettings();
            if (MelsaRa.ShutUp10.Lib.Engine.Config.Globals.SettingCollection.HasNonPolicyRebootRequired)
                RebootSystemDialog.ShowNonPolicyRebootDialogIfNeeded();

            var (msg, icon) = BuildUndoResultMessage(dlg.LastResult);
            MessageBoxEx.Show(msg, Properties.Resources.MainWindow_Title,
                MessageBoxButton.OK, icon);
        }

        /// <summary>
        /// Composes the human-readable summary shown after an undo (Undo Last Session
        /// or History rollback):
        ///   • Restored == 0 AND ServiceUnavailable → just the service-down message.
        ///   • Otherwise → "X setting(s) undone[. Skipped Y as no longer applicable.]"
        ///              plus service-down or failure callouts when relevant.
        /// Returns also the icon hint so the caller can pick Warning vs Information.
        /// </summary>
        private static (string msg, MessageBoxImage icon) BuildUndoResultMessage(Lib.Engine.Logic.UndoResult r)
        {
            // This is the only case that omits the success count: nothing was restored and the
            // service was down. With Restored 2 and the service down, the count is shown first and
            // the service text is appended.
            if (r.ServiceUnavailable && r.Restored == 0)
            {
                return (Properties.Resources.Application_Msg_Undo_ServiceUnavailable,
                        MessageBoxImage.Warning);
            }

            // Restored 1 picks the singular text. Any other value, including 0, uses the plural
            // format, for example Restored 3 with the N resource.
            string msg = r.Restored == 1
                ? String.Format(Properties.Resources.Application_Msg_Undo_Success_1)
                : String.Format(Properties.Resources.Application_Msg_Undo_Success_N, r.Restored);

            if (r.SkippedTotal > 0)
            {
                msg += " " + (r.SkippedTotal == 1
                    ? String.Format(Properties.Resources.Application_Msg_Undo_Skipped_1)
                    : String.Format(Properties.Resources.Application_Msg_Undo_Skipped_N, r.SkippedTotal));
            }

            // A down service returns here, so the failure count is not added even when Failed is
            // greater than 0.
            if (r.ServiceUnavailable)
            {
                msg += "\n\n" + Properties.Resources.Application_Msg_Undo_ServiceUnavailable;
                return (msg, MessageBoxImage.Warning);
            }
            // Worked case: Restored 3, SkippedTotal 1 and Failed 2 give the N success text, then
            // the singular skipped text, then the N failed text, with a Warning icon.
            if (r.Failed > 0)
            {
                msg += " " + (r.Failed == 1
                    ? String.Format(Properties.Resources.Application_Msg_Undo_Failed_1)
                    : String.Format(Properties.Resources.Application_Msg_Undo_Failed_N, r.Failed));
                return (msg, MessageBoxImage.Warning);
            }
            return (msg, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns a display text for the trigger of an entry with a single
        /// known source. Returns null when the trigger is mixed
        /// (Sources.Count&gt;1) or unknown.
        /// </summary>
        private static string DescribeUndoSource(Lib.Engine.Logic.UndoEntry entry)
        {
            // An entry with zero sources also returns null, not only mixed ones.
            if (entry.Sources.Count != 1)
                return null;
            // ResetAll and RestoreInitialState fall to the default arm, so those entries get the
            // header without a kind.
            return entry.Sources[0] switch
            {
                Lib.Engine.Logic.UndoSourceKind.SingleToggle
                    => Properties.Resources.UndoSource_SingleToggle,
                Lib.Engine.Logic.UndoSourceKind.ProfileApply
                    => Properties.Resources.UndoSource_ProfileApply,
                Lib.Engine.Logic.UndoSourceKind.RecommendedApply
                    => Properties.Resources.UndoSource_RecommendedApply,
                Lib.Engine.Logic.UndoSourceKind.AllApply
                    => Properties.Resources.UndoSource_AllApply,
                _ => null,
            };
        }

        /// <summary>
        /// Shows what "Undo last session" would undo, and disables it when there is nothing.
        /// </summary>
        private void Menu_Actions_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Runs each time the Actions submenu opens, so the header always reflects the current
            // top undoable entry.
            var entry = Lib.Engine.Logic.UndoRecorder.PeekUndoable();
            // Without an entry the count is 0, so the header uses the N resource with 0 while the
            // item is disabled.
            int count = entry?.ChangeCount ?? 0;
            string kind = entry == null ? null : DescribeUndoSource(entry);

            Menu_Actions_UndoLastSession.IsEnabled = entry != null;
            if (kind == null)
            {
                // Example: an entry with 4 changes and mixed sources shows the N header formatted
                // with 4. An entry with 1 change shows the singular resource, which has no
                // placeholder.
                Menu_Actions_UndoLastSession.Header = count == 1
                    ? Properties.Resources.Menu_Actions_UndoLastSession_1
                    : String.Format(Properties.Resources.Menu_Actions_UndoLastSession_N, count);
            }
            else
            {
                // The kind text goes into placeholder 0 and the count into placeholder 1 of the
                // plural resource.
                Menu_Actions_UndoLastSession.Header = count == 1
                    ? String.Format(Properties.Resources.Menu_Actions_UndoLastSession_Kind_1, kind)
                    : String.Format(Properties.Resources.Menu_Actions_UndoLastSession_Kind_N, kind, count);
            }
        }

        /// <summary>
        /// Undoes the entry returned by PeekUndoable after confirmation. It runs the same lock,
        /// progress and token sequence as the batch actions, but opens no undo scope of its own.
        /// </summary>
        private async void Menu_Actions_UndoLastSession_Click(object sender, RoutedEventArgs e)
        {
            var entry = Lib.Engine.Logic.UndoRecorder.PeekUndoable();
            if (entry == null)
                return;

            // An open entry has no ClosedUtc, so the start time is used. "g" formats the local
            // time as the culture's short date plus short time.
            var opTime = (entry.ClosedUtc ?? entry.StartedUtc).ToLocalTime();
            string prompt = String.Format(Properties.Resources.Application_Msg_Undo_Confirm,
                    opTime.ToString("g"), entry.ChangeCount);

            if (MessageBoxEx.Show(
                    prompt,
                    Properties.Resources.MainWindow_Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // The restore-point prompt and the running-batch check both come after the
            // confirmation, so a refused restore point cancels without further messages.
            if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint()) return;
            if (_isBatchOperationRunning) return;

            SetBatchLock(true);
            _batchCancellationTokenSource = new CancellationTokenSource();
            var cts = _batchCancellationTokenSource;
            var progress = CreateBatchProgress(Properties.Resources.StatusBar_BatchProgress_Resetting);
            Lib.Engine.Logic.UndoResult result;
            try
            {
                // The entry captured before the prompts is the one undone, even if the undo stack
                // changed while the dialogs were open.
                result = await System.Threading.Tasks.Task.Run(() =>
                    Lib.Engine.Logic.UndoRecorder.Undo(
                        entry,
                        MelsaRa.ShutUp10.Lib.Engine.Config.Globals.SettingCollection,
                        progress,
                        cts.Token));
            }
            finally
            {
                StatusBarControl.SetBatchProgress(0, 0);
                SetBatchLock(false);
                cts.Dispose();
                _batchCancellationTokenSource = null;
            }

            // The post-undo steps match the history dialog path: the hook fires only when
            // something was restored, the view refreshes and a reboot check follows.
            if (result.Restored > 0)
                MelsaRa.ShutUp10.Lib.Engine.Config.Globals.OnSettingApplied?.Invoke();
            RefreshSettings();
            if (MelsaRa.ShutUp10.Lib.Engine.Config.Globals.SettingCollection.HasNonPolicyRebootRequired)
                RebootSystemDialog.ShowNonPolicyRebootDialogIfNeeded();

            var (msg, icon) = BuildUndoResultMessage(result);
            MessageBoxEx.Show(msg, Properties.Resources.MainWindow_Title,
                MessageBoxButton.OK, icon);
        }

        private async void Menu_Actions_RestoreInitialState_Click(object sender, RoutedEventArgs e)
        {
            // The saved initial state of the current user settings. Null or empty is treated the
            // same and gets an information message with no batch.
            var initialState = AppConfig.UserSettingsManager.UserSettings.CurrentInitialState;
            if (initialState == null || initialState.Count == 0)
            {
                MessageBoxEx.Show(
                    Properties.Resources.Application_Msg_RestoreInitialState_None,
                    Properties.Resources.MainWindow_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A missing timestamp shows "-" in the confirmation instead of a date.
            string timestampStr = initialState.TimeStamp.HasValue
                ? initialState.TimeStamp.Value.ToLocalTime().ToString("g")
                : "-";

            var confirm = MessageBoxEx.Show(
                String.Format(Properties.Resources.Application_Msg_RestoreInitialState_Confirm,
                    timestampStr, initialState.Count),
                Properties.Resources.MainWindow_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint()) return;
            if (_isBatchOperationRunning) return;

            // Tagged RestoreInitialState, which DescribeUndoSource maps to no kind text.
            using var undoScope = Lib.Engine.Logic.UndoRecorder.BeginOperation(
                Lib.Engine.Logic.UndoSourceKind.RestoreInitialState);
            SetBatchLock(true);
            _batchCancellationTokenSource = new CancellationTokenSource();
            var cts = _batchCancellationTokenSource;
            var progress = CreateBatchProgress(Properties.Resources.StatusBar_BatchProgress_Resetting);
            int appliedCount;
            try
            {
                // The state dictionary is read on the UI thread before the worker starts, and the
                // lambda captures only this local.
                Dictionary<string, bool?> states = initialState.GetStatesAsDictionary;
                appliedCount = await System.Threading.Tasks.Task.Run(() =>
                    Lib.Engine.Config.Globals.SettingCollection.RestoreState(states, progress, cts.Token));
            }
            finally
            {
                StatusBarControl.SetBatchProgress(0, 0);
                SetBatchLock(false);
                cts.Dispose();
                _batchCancellationTokenSource = null;
            }
            // A negative count skips the hook, but the refresh and reboot check still run before
            // the error message.
            if (appliedCount > 0)
                MelsaRa.ShutUp10.Lib.Engine.Config.Globals.OnSettingApplied?.Invoke();
            RefreshSettings();
            if (MelsaRa.ShutUp10.Lib.Engine.Config.Globals.SettingCollection.HasNonPolicyRebootRequired)
                RebootSystemDialog.ShowNonPolicyRebootDialogIfNeeded();
            // A negative count shows the error box. Zero or more shows a success message, where 1
            // uses the singular text and, for example, 5 uses the N format.
            if (appliedCount < 0)
            {
                MessageBoxEx.Show(Lib.Premium.Properties.Resources.Application_Msg_ApplySettings_Error, Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                string msg = appliedCount == 1
                    ? String.Format(Properties.Resources.Application_Msg_RestoreInitialState_Success_1)
                    : String.Format(Properties.Resources.Application_Msg_RestoreInitialState_Success_N, appliedCount);
                MessageBoxEx.Show(msg,
                    Properties.Resources.MainWindow_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Looks up the PART_FILTER element in this window's template on first access and caches
        /// it. If the element is not found, null is kept and the lookup runs again on the next
        /// access. This needs the template to be applied first, and the cast throws if the element
        /// is not a TitleBarFilterControl.
        /// </summary>
        private TitleBarFilterControl FilterControlOverview
        {
            get
            {
                if (_FilterControlOverview == null)
                {
                    _FilterControlOverview = (TitleBarFilterControl)Template.FindName("PART_FILTER", this);
                }

                return _FilterControlOverview;
            }
        }

        private void Init_FilterControl()
        {
            // With auto-fire set to 1000 ms, the filter fires about a second after typing. The
            // handler reads FilterText at firing time, not at subscription time.
            FilterControlOverview.AutoFireMilliseconds = 1000;
            FilterControlOverview.ApplyFilter += delegate (object s, RoutedEventArgs e) { ApplySearch(FilterControlOverview.FilterText); };
            // Lange anzeigen — ToolTip ist mehrzeilig (siehe Resource) und zu kurz
            // gedauerte Anzeige lässt User den Inhalt nicht lesen.
            FilterControlOverview.ToolTip = Properties.Resources.SearchSyntax_ToolTip;
            // 60_000 ms keeps the tooltip open for 60 seconds.
            ToolTipService.SetShowDuration(FilterControlOverview, 60_000);

            // Wenn das Filterfeld den Fokus verliert, den Filter-Status auf der
            // StatusBar zurücksetzen.
            FilterControlOverview.IsKeyboardFocusWithinChanged += FilterControlOverview_IsKeyboardFocusWithinChanged;
        }

        private void FilterControlOverview_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to false, meaning focus has left the filter control and its children,
            // clears the status. Gaining focus does nothing.
            if (e.NewValue is bool focused && !focused)
            {
                StatusBarControl.SetFilterStatus(null);
            }
        }

        private void ApplySearch(string filterText)
        {
            // A re-entry guard: a call made while a search is running is dropped. The flag is set
            // before the try, so the finally clears it on every return path inside.
            if (_isProcessingFilter) return;
            _isProcessingFilter = true;
            try
            {
            // Filter is updated before any check, so it holds the new text even when the method
            // returns early and the grids keep their old filter.
            Filter = filterText;
            if (!String.IsNullOrEmpty(Filter))
            {
                bool matchesCurrentUser = AnySettingMatchesFilter(SettingViewModelsCurrentUser, Filter, out bool idOnlyCurrentUser);
                bool matchesLocalMachine = AnySettingMatchesFilter(SettingViewModelsLocalMachine, Filter, out bool idOnlyLocalMachine);

                // With no hit in either scope, only the status bar changes. The grids and tabs are
                // left as they were, and Update_Scope is skipped.
                if (!matchesCurrentUser && !matchesLocalMachine)
                {
                    StatusBarControl.SetFilterStatus(Properties.Resources.Search_NoResults);
                    return;
                }

                StatusBarControl.SetFilterStatus(null);

                // IDs count as visible when either the start parameter or the saved user setting
                // enables them.
                bool idAlreadyVisible = AppConfig.StartParameters.ShowID || AppConfig.UserSettingsManager.UserSettings.ShowID;

                // The prompt appears only when neither scope has a non-ID hit and IDs are hidden.
                // For example, CurrentUser matching only by ID and LocalMachine not matching at
                // all triggers it, while a name match in either scope skips it.
                if ((!matchesCurrentUser || idOnlyCurrentUser) && (!matchesLocalMachine || idOnlyLocalMachine) && !idAlreadyVisible)
                {
                    if (MessageBoxEx.Show(
                            Properties.Resources.Search_IdMatchFound,
                            Lib.Engine.Config.SharedGlobals.ProductNameLong,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // User willigt ein: ShowID dauerhaft aktivieren + Menü-Toggle nachziehen.
                        // Zeilen-Descriptions müssen danach neu gerendert werden.
                        AppConfig.UserSettingsManager.UserSettings.ShowID = true;
                        // The setting is saved right away so ID display persists, and the menu
                        // check mark is synced without another toggle.
                        AppConfig.UserSettingsManager.Save();
                        Menu_View_ShowID.IsChecked = true;
                        SettingsDataGridCurrentUser.UpdateDescription();
                        SettingsDataGridLocalMachine.UpdateDescription();
                    }
                    else
                    {
                        // Declining leaves the grids unfiltered by the new text, because showing
                        // an ID-only result would display rows with no visible reason for the
                        // match.
                        return;
                    }
                }

                SettingsDataGridCurrentUser.SetFilter(Filter);
                SettingsDataGridLocalMachine.SetFilter(Filter);

                // UX: Tab springt auf den Scope mit Treffern.
                // Wenn der CurrentUser-Tab Treffer hat, hat er Vorrang.
                if (matchesCurrentUser && !TabItem_CurrentUser.IsSelected)
                {
                    // When both scopes match, CurrentUser wins. LocalMachine is selected only when
                    // CurrentUser has no hit.
                    TabItem_CurrentUser.IsSelected = true;
                }
                else if (!matchesCurrentUser && matchesLocalMachine && !TabItem_LocalMachine.IsSelected)
                {
                    TabItem_LocalMachine.IsSelected = true;
                }
            }
            else
            {
                StatusBarControl.SetFilterStatus(null);
                // An empty filter also clears the difference view before the grids get the empty
                // filter.
                SettingsDataGridControl.ClearDifferenceView();
                SettingsDataGridCurrentUser.SetFilter(Filter);
                SettingsDataGridLocalMachine.SetFilter(Filter);
            }
            
            // Runs after both the filtered and the cleared path, but not after the early returns
            // above.
            Update_Scope();
            }
            finally
            {
                _isProcessingFilter = false;
            }
        }

        private void FilterControlOverview_UpdateFilterEvent(object sender, EventArgs e)
        {
            // The cast throws if this handler is attached to a sender that is not a FilterControl.
            var filterControl = (FilterControl)sender;
            ApplySearch(filterControl.FilterText);
        }

        /// <summary>
        /// True, sobald mindestens ein Setting der Collection matched.
        /// </summary>
        private static bool AnySettingMatchesFilter(SettingViewModelCollection collection, string filter)
            => AnySettingMatchesFilter(collection, filter, out _);

        /// <summary>
        /// Same als <see cref="AnySettingMatchesFilter(SettingViewModelCollection, string)"/>, aber zusätzlich
        /// flag, ob der zurückgelieferte „True" ausschließlich auf ID-Match beruht.
        /// Wird in <see cref="ApplySearch"/> genutzt, um den Prompt nur dann zu zeigen,
        /// wenn ID-Matches die einzigen Treffer sind.
        /// </summary>
        private static bool AnySettingMatchesFilter(
            SettingViewModelCollection collection,
            string filter,
            out bool allMatchesAreIdOnly)
        {
            // The hide options are read once per call. Hidden rows are skipped before matching, so
            // the count agrees with what the grids can show.
            bool hideSettings = AppConfig.UserSettingsManager.UserSettings.HideSettings ?? false;
            bool hideBlockedByWindowsSettings = AppConfig.UserSettingsManager.UserSettings.HideBlockedByWindowsSettings ?? false;
            bool anyVisible = false;
            bool anyNonIdMatch = false;
            foreach (var settingViewModel in collection)
            {
                // With HideSettings on, rows without write access are skipped. A null option
                // counts as off.
                if (hideSettings && !settingViewModel.HasWriteAccess) continue;
                if (hideBlockedByWindowsSettings && settingViewModel.IsBlockedByWindows) continue;

                // Engine-Side-Filter (Name/Description/Recommendation/AI/Changed/Policy/Reboot) +
                // ID/Category aus dem ViewModel-Projection. FilterMatcher entscheidet in einem Aufruf.
                var data = new Lib.Engine.Logic.SettingFilterData(
                    settingViewModel.Name,
                    settingViewModel.Description,
                    settingViewModel.Enabled,
                    settingViewModel.Recommendation,
                    settingViewModel.IsUsingAI,
                    settingViewModel.Changed,
                    settingViewModel.IsPolicy,
                    settingViewModel.RequiresSystemReboot,
                    settingViewModel.ID ?? string.Empty,
                    settingViewModel.Category,
                    settingViewModel.CategoryShort,
                    settingViewModel.CategoryId);

                var result = Lib.Engine.Logic.FilterMatcher.Match(filter, data);
                if (!result.IsMatch) continue;

                // The changed-only view is applied after matching. A row that matches but is not
                // changed, now or compared to the last start, is not counted.
                if (SettingsDataGridControl.ShowOnlyChangedItems
                    && !settingViewModel.Changed
                    && !settingViewModel.ChangedComparedToLastStart) continue;

                anyVisible = true;
                // The method returns on the first visible non-ID match. For example, rows that
                // match by ID, ID, then name return true at the third row with the flag false.
                if (!result.MatchedOnId) anyNonIdMatch = true;
                if (anyNonIdMatch)
                {
                    // Early exit — mindestens ein Nicht-ID-Match existiert.
                    allMatchesAreIdOnly = false;
                    return true;
                }
            }

            // Reached only when no non-ID match was found. The result is true with the flag true
            // if some visible row matched by ID, and false with the flag false if nothing matched.
            allMatchesAreIdOnly = anyVisible && !anyNonIdMatch;
            return anyVisible;
        }

        private void Menu_Help_About_Click(object sender, RoutedEventArgs e)
        {
            OpenAboutDialog();
        }

        public void OpenOnlineHelp()
        {
            ShowOnlineHelp(-1);
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// The checks run in a fixed order of priority. For example, a run that is both installed
        /// and portable reports Installed.
        /// </summary>
        private AppStatusEnum GetAppStatus()
        {
            if (SharedConfig.IsBlueCon) return AppStatusEnum.BlueConAssignment;
            if (SharedConfig.IsFortressMode) return AppStatusEnum.FortressMode;
            if (SharedConfig.IsInstalled) return AppStatusEnum.Installed;
            if (SharedConfig.IsPortable) return AppStatusEnum.Portable;
            return AppStatusEnum.Unknown;
        }

        private string GetSupportText(AboutDialog.Parameters parameters)
        {
            // Builds the support text in four blocks separated by separators: app status, update
            // and license, then the Windows version details, then the startup path, then the user
            // settings file.
            var supportText = new Shared.Lib.Base.Support.SupportText(SharedGlobals.ProductNameLong, Shared.Lib.Base.Config.Product.VersionString);

            // The three values come from the parameters the About dialog was given, so this text
            // matches what the dialog shows.
            supportText.AddText("Status", parameters.AppStatusText);
            supportText.AddText("Update", parameters.AppUpdateText);
            supportText.AddText("License", parameters.AppLicenseText);

            supportText.AddSeparator();

            supportText.AddText(Shared.Lib.UI.Properties.Resources.About_WindowsVersion);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_Edition, Shared.Lib.Base.SystemInfo.SystemInfo.ProductName);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_Version, Shared.Lib.Base.SystemInfo.SystemInfo.ReleaseId);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_OSBuild, Shared.Lib.Base.SystemInfo.SystemInfo.OSBuildText);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_Codename, Shared.Lib.Base.SystemInfo.SystemInfo.Codename);
            supportText.AddText(Shared.Lib.UI.Properties.Resources.WindowsVersion_SystemType, Shared.Lib.Base.SystemInfo.SystemInfo.SystemTypeText);

            supportText.AddSeparator();

            supportText.AddText("StartupPath", MelsaRa.ShutUp10.Lib.Engine.Config.SharedConfig.StartupPath);

            supportText.AddSeparator();

            // The path comes from ActiveConfigFilename, so it names whichever config file is
            // currently active.
            supportText.AddFile("UserSettings", Lib.Engine.Configuration.UserSettingsManager.ActiveConfigFilename);

            return supportText.Text;
        }

        #endregion

        #region Control Events

        /// <summary>
        /// Calls ShowOnlineHelp with the same argument as OpenOnlineHelp, so the menu item and the
        /// public method open the same help.
        /// </summary>
        private void Menu_Help_QuickHelp_Click(object sender, RoutedEventArgs e)
        {
            ShowOnlineHelp(-1);
        }

        private void ElevateAppButton_Click(object sender, RoutedEventArgs e)
        {
            AskForRestart();
        }

        private void AskForRestart()
        {
            // The restart call is made only when the user answers Yes. Any other result leaves the
            // app running unchanged.
            if (MessageBoxEx.Show(Shared.Lib.UI.Properties.Resources.Msg_RestartAsAdmin, Shared.Lib.UI.Properties.Resources.Msg_RestartAsAdmin_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ((App)Application.Current).RestartApp(true);
            }
        }

        #endregion
    }
}
