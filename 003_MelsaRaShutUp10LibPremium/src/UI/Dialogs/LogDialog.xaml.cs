using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Logic;
using ServiceLogEntry = MelsaRa.ShutUp10.Service.Lib.Logging.LogEntry;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for LogDialog.xaml
    /// </summary>
    public partial class LogDialog : Window
    {
        /// <summary>
        /// The auto-refresh period. Each tick reads the whole log again.
        /// </summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(3);

        private readonly LogManager _logManager;
        private ObservableCollection<LogEntryViewModel> _logEntries;
        private ObservableCollection<LogEntryViewModel> _filteredLogEntries;
        private List<ServiceLogEntry> _allLogEntries;
        private DispatcherTimer _refreshTimer;

        /// <summary>
        /// A filter option represents a specific filter type and its associated display name in the UI,
        /// which is used to populate the filter dropdown and determine how log entries are filtered.
        /// </summary>
        private class FilterOption
        {
            /// <summary>
            /// Gets or sets the filter type.
            /// </summary>
            public LogFilterType Type { get; set; }

            /// <summary>
            /// Gets or sets the display name.
            /// </summary>
            public string DisplayName { get; set; } = string.Empty;

            /// <summary>
            /// The combo box shows ToString() when no template is set, so this supplies the visible
            /// text.
            /// </summary>
            public override string ToString() => DisplayName;
        }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LogDialog"/> class.
        /// </summary>
        public LogDialog()
        {
            InitializeComponent();

            // Initialize the log manager and log entries.
            this._logManager = new LogManager();
            this._logEntries = new ObservableCollection<LogEntryViewModel>();
            this._filteredLogEntries = new ObservableCollection<LogEntryViewModel>();
            this._allLogEntries = new List<ServiceLogEntry>();

            // The grid stays bound to this one collection instance. ApplyFilter clears and refills
            // it rather than replacing it, so the binding and the grid's sort are kept.
            LogEntriesDataGrid.ItemsSource = _filteredLogEntries;

            // Only apply the default sort direction to the timestamp column.
            LogEntriesDataGrid.Sort(0, ListSortDirection.Descending, -1, ListSortDirection.Ascending);

            // Initialize the filter combo box after setting up the log entries and their source.
            InitializeFilterComboBox();
        }

        #endregion // Constructors

        /// <summary>
        /// Initializes the filter combo box with filtering options.
        /// </summary>
        private void InitializeFilterComboBox()
        {
            // The order of this list is the order shown in the dropdown.
            var options = new List<FilterOption>
            {
                new() { Type = LogFilterType.RegistryOnly, DisplayName = Properties.Resources.PremiumLog_Filter_RegistryOnly },
                new() { Type = LogFilterType.UserOnly, DisplayName = Properties.Resources.PremiumLog_Filter_UserOnly }
            };

            // The messages-only filter is offered only when the user setting enables service
            // messages. Otherwise those messages are hidden everywhere.
            if (AppConfig.UserSettingsManager.UserSettings.ShowClientServiceMessagesFilter)
                options.Add(new() { Type = LogFilterType.MessagesOnly, DisplayName = Properties.Resources.PremiumLog_Filter_MessagesOnly });

            options.Add(new() { Type = LogFilterType.All, DisplayName = Properties.Resources.PremiumLog_Filter_All });

            FilterComboBox.ItemsSource = options;
            // "All" is always added last, so the last index selects it by default whether or not
            // the messages option is present.
            FilterComboBox.SelectedIndex = options.Count - 1;
        }

        /// <summary>
        /// Resizes <see cref="FilterComboBox"/> so that its content area is wide enough to show its widest option.
        /// </summary>
        /// <remarks>
        /// This is needed for display-scale or zoom settings that cause font size to change.
        /// Since the arrow is always on the right edge and text is left-aligned with padding,
        /// the combo box can be made wide enough to display its longest entry without clipping.
        /// </remarks>
        private void FitFilterComboBoxToWidestOption()
        {
            // Measure the width each item would occupy when the combo box content is shown for that item.
            object? originalSelection = FilterComboBox.SelectedItem;
            double maxContentWidth = 0;

            // Unhooked while the loop below cycles through the items. Otherwise every temporary
            // selection would run ApplyFilter and rebuild the grid once per option.
            FilterComboBox.SelectionChanged -= FilterComboBox_SelectionChanged;
            try
            {
                foreach (object item in FilterComboBox.Items)
                {
                    FilterComboBox.SelectedItem = item;
                    // An infinite size lets the combo box report its natural width for the item
                    // now selected. DesiredSize is read from this measure pass.
                    FilterComboBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    maxContentWidth = Math.Max(maxContentWidth, FilterComboBox.DesiredSize.Width);
                }
            }
            finally
            {
                // Restored in finally, so a failed measure never leaves a different filter
                // selected or the handler unhooked.
                FilterComboBox.SelectedItem = originalSelection;
                FilterComboBox.SelectionChanged += FilterComboBox_SelectionChanged;
            }

            // Only grows the width, never shrinks it below a MinWidth set elsewhere. Ceiling
            // rounds a fractional width such as 87.3 up to 88, so the text is not clipped by a
            // sub-pixel.
            FilterComboBox.MinWidth = Math.Max(FilterComboBox.MinWidth, Math.Ceiling(maxContentWidth));
        }

        /// <summary>
        /// Handles the <see cref="Window.Loaded"/> event and refreshes the log entries.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded rather than in the constructor, once the window and its fonts are in
            // place, so the measured widths match what is drawn.
            FitFilterComboBoxToWidestOption();
            UpdateLoggingEnabledState();
            RefreshLogEntries();
            // Started after the first refresh, so the list fills immediately instead of after one
            // interval.
            StartAutoRefresh();
        }

        /// <summary>
        /// Handles the <see cref="Window.Closing"/> event and stops the auto-refresh timer.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Stopped on close so the timer does not keep reading the log for a closed window.
            StopAutoRefresh();
        }

        /// <summary>
        /// Starts the auto-refresh timer that refreshes log entries periodically.
        /// </summary>
        private void StartAutoRefresh()
        {
            // Prevents a second timer, which would refresh twice per interval.
            if (_refreshTimer != null)
                return;

            _refreshTimer = new DispatcherTimer
            {
                Interval = RefreshInterval
            };

            // DispatcherTimer ticks on the UI thread, so RefreshLogEntries can touch controls
            // directly here.
            _refreshTimer.Tick += (_, _) => RefreshLogEntries();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Stops the auto-refresh timer.
        /// </summary>
        private void StopAutoRefresh()
        {
            _refreshTimer?.Stop();
            // Clearing the field lets StartAutoRefresh create a new timer if it is called again.
            _refreshTimer = null;
        }

        /// <summary>
        /// Refreshes the log entries from the log file.
        /// </summary>
        public void RefreshLogEntries()
        {
            try
            {
                // Read all log entries.
                _allLogEntries = _logManager.ReadAllEntries();

                // Update the ObservableCollection.
                _logEntries.Clear();
                // The entries are stored newest first. ScrollToNewest relies on this, because it
                // treats index 0 as the newest entry.
                foreach (ServiceLogEntry entry in _allLogEntries.OrderByDescending(e => e.Timestamp))
                {
                    // The view models are rebuilt from scratch on every refresh, so nothing from
                    // the previous read carries over.
                    _logEntries.Add(new LogEntryViewModel(entry));
                }

                // Apply current filter.
                ApplyFilter();

                // Computed after ApplyFilter, because the filtered count comes from the refilled
                // collection.
                UpdateStatusText();

                // Scroll to newest if auto-scroll is enabled.
                if (AutoScrollCheckBox.IsChecked == true && _filteredLogEntries.Count > 0)
                {
                    ScrollToNewest();
                }
            }
            catch (Exception ex)
            {
                // Failures are shown in the status line rather than thrown, because this method is
                // also called from the timer, where an exception would reach the dispatcher.
                UpdateStatusText(Properties.Resources.PremiumLog_Error_LoadingFailed + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes the log entries after a delay to allow the service to process the action.
        /// </summary>
        private void DelayedRefresh()
        {
            // The continuation runs on a thread-pool thread. The refresh is therefore marshalled
            // back to the UI thread, because it touches controls and their bound collections. The
            // short delay gives the service time to act on the request before the log is read
            // again.
            Task.Delay(100).ContinueWith(_ =>
            {
                try
                {
                    Dispatcher.Invoke(RefreshLogEntries);
                }
                catch (Exception ex)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug($"Failed to refresh log entries: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Applies the current filter to the log entries.
        /// </summary>
        private void ApplyFilter()
        {
            _filteredLogEntries.Clear();

            IEnumerable<LogEntryViewModel> entries = _logEntries;

            // Repeated entries are folded before the kind filter runs. The kind filter therefore
            // only sees the entries that survived collapsing.
            if (CollapseRepeatedCheckBox.IsChecked == true)
            {
                List<ServiceLogEntry> serviceEntries = _logEntries.Select(vm => vm.LogEntry).ToList();
                // Collapsing and filtering both return service entries. Matching them back through
                // a set keeps the existing view models and their newest-first order, instead of
                // taking the order the manager returns.
                var collapsed = new HashSet<ServiceLogEntry>(_logManager.CollapseRepeatedEntries(serviceEntries));
                entries = _logEntries.Where(vm => collapsed.Contains(vm.LogEntry));
            }

            // Get the selected filter type
            if ((FilterComboBox.SelectedItem is not FilterOption filterOption) ||
                (filterOption.Type == LogFilterType.All))
            {
                // Filter based on user settings.
                bool showOnlyNotMessages = !AppConfig.UserSettingsManager.UserSettings.ShowClientServiceMessagesFilter;

                // Iterates the possibly collapsed sequence, so folding still applies in the "All"
                // view.
                foreach (LogEntryViewModel viewModel in entries)
                {
                    // Skip service messages unless the user chose to show them.
                    if (showOnlyNotMessages &&
                        _logManager.FilterEntries([viewModel.LogEntry], LogFilterType.MessagesOnly).Any())
                        continue;
                    _filteredLogEntries.Add(viewModel);
                }
            }
            else
            {
                // Apply additional filter.
                var serviceEntries = entries.Select(vm => vm.LogEntry).ToList();
                // A set makes each membership check below constant-time.
                var filteredEntries = new HashSet<ServiceLogEntry>(_logManager.FilterEntries(serviceEntries, filterOption.Type));

                foreach (LogEntryViewModel viewModel in entries)
                {
                    if (filteredEntries.Contains(viewModel.LogEntry))
                    {
                        _filteredLogEntries.Add(viewModel);
                    }
                }
            }
        }

        /// <summary>
        /// Scrolls the details view to the newest entry.
        /// </summary>
        private void ScrollToNewest()
        {
            // Guards the empty case, which happens when the filter removes every entry.
            if (_filteredLogEntries.Count > 0)
            {
                LogEntriesDataGrid.ScrollIntoView(_filteredLogEntries[0]);
            }
        }

        /// <summary>
        /// Updates the status text with the current log state.
        /// </summary>
        /// <param name="errorMessage">An optional error message to display instead of the normal status text.</param>
        private void UpdateStatusText(string? errorMessage = null)
        {
            if (!string.IsNullOrEmpty(errorMessage))
            {
                StatusText.Text = errorMessage;
            }
            else
            {
                int filteredCount = _filteredLogEntries.Count;
                // The total leaves out service messages when they are hidden, so that it uses the
                // same base as the "All" view. With "All" selected, the filtered and total counts
                // are then equal and the plain count is shown. For example, with 10 entries of
                // which 3 are messages and messages hidden, the total is 7.
                int totalCount = !AppConfig.UserSettingsManager.UserSettings.ShowClientServiceMessagesFilter
                    ? _logEntries.Count - _logManager.FilterEntries(_logEntries.Select(e => e.LogEntry).ToList(), LogFilterType.MessagesOnly).Count
                    : _logEntries.Count;

                try
                {
                    // Equal counts mean nothing is hidden by the current filter, so only one
                    // number is shown.
                    if (filteredCount == totalCount)
                    {
                        StatusText.Text = string.Format(Properties.Resources.PremiumLog_Status_EntryCount, totalCount);
                    }
                    else
                    {
                        StatusText.Text = string.Format(Properties.Resources.PremiumLog_Status_Filtered, filteredCount, totalCount);
                    }
                }
                catch (FormatException)
                {
                    // Used if a localized format string does not match the arguments, so the count
                    // is still shown.
                    StatusText.Text = $"{filteredCount} / {totalCount}";
                }
            }
        }

        /// <summary>
        /// Updates the "Enable Logging" checkbox state based on current setting.
        /// </summary>
        private void UpdateLoggingEnabledState()
        {
            // The checkbox mirrors the service's setting, not a local flag.
            EnableLoggingCheckBox.IsChecked = _logManager.IsLoggingEnabled();
        }

        #region Events

        /// <summary>
        /// Handles the <see cref="ComboBox.SelectionChanged"/> event of <see cref="FilterComboBox"/>.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void FilterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                ApplyFilter();
                UpdateStatusText();

                // Scrolling happens after the collection is refilled, so it targets the newest
                // visible entry.
                if (AutoScrollCheckBox.IsChecked == true)
                {
                    ScrollToNewest();
                }
            }
            catch (Exception ex)
            {
                UpdateStatusText(Properties.Resources.PremiumLog_Error_LoadingFailed + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the <see cref="System.Windows.Controls.Primitives.ToggleButton.Click"/> event of <see cref="CollapseRepeatedCheckBox"/>.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void CollapseRepeatedCheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ApplyFilter();
                UpdateStatusText();

                if (AutoScrollCheckBox.IsChecked == true)
                {
                    ScrollToNewest();
                }
            }
            catch (Exception ex)
            {
                UpdateStatusText(Properties.Resources.PremiumLog_Error_LoadingFailed + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Handles the <see cref="System.Windows.Controls.Primitives.ToggleButton.Click"/> event of <see cref="EnableLoggingCheckBox"/>.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void EnableLoggingCheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool enable = EnableLoggingCheckBox.IsChecked == true;

                bool success;
                if (enable)
                {
                    success = _logManager.EnableLogging();
                }
                else
                {
                    success = _logManager.DisableLogging();
                }

                if (!success)
                {
                    // Click fires after the checkbox has already toggled. Setting it back makes
                    // the box show the state the service actually kept.
                    EnableLoggingCheckBox.IsChecked = !enable; // Revert on failure
                    MessageBoxEx.Show(Properties.Resources.PremiumLog_Error_ServiceCommunication,
                        Properties.Resources.PremiumLog_Error_Title,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // Refreshed only on success. After a failure the log is unchanged.
                    DelayedRefresh();
                }
            }
            catch (Exception ex)
            {
                MessageBoxEx.Show(Properties.Resources.PremiumLog_Error_ServiceCommunication + ": " + ex.Message,
                    Properties.Resources.PremiumLog_Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles the <see cref="System.Windows.Controls.Button.Click"/> event of <see cref="ClearLogButton"/>.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void ClearLogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBoxResult result = MessageBoxEx.Show(Properties.Resources.PremiumLog_Confirm_ClearLog,
                    Properties.Resources.PremiumLog_Confirm_Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                // Only an explicit Yes clears the log; No or closing the prompt does nothing.
                if (result == MessageBoxResult.Yes)
                {
                    bool success = _logManager.ClearLog();

                    if (!success)
                    {
                        MessageBoxEx.Show(Properties.Resources.PremiumLog_Error_ServiceCommunication,
                            Properties.Resources.PremiumLog_Error_Title,
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // The service clears the log asynchronously, so the list is reloaded
                        // shortly afterwards rather than at once.
                        DelayedRefresh();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxEx.Show(Properties.Resources.PremiumLog_Error_ClearFailed + ": " + ex.Message,
                    Properties.Resources.PremiumLog_Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles the <see cref="System.Windows.Controls.Button.Click"/> event of <see cref="RefreshButton"/>.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // The timer only reloads entries. A manual refresh also re-reads whether logging is
            // enabled.
            UpdateLoggingEnabledState();
            RefreshLogEntries();
        }

        /// <summary>
        /// Handles the <see cref="System.Windows.Controls.Button.Click"/> event of <see cref="CloseButton"/>.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event data.</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion // Events
    }
}
