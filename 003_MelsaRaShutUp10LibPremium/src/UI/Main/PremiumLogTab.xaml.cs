/*
 * Shows the service's log entries in a data grid and lets the user filter them, collapse repeated
 * entries, switch logging on or off, and clear the log. On each refresh, LogManager reads every
 * entry into _allLogEntries; these are wrapped newest-first into _logEntries, and ApplyFilter
 * copies the visible subset into _filteredLogEntries, which is the grid's source. UpdateStatusText
 * then compares the visible count with the full count. Filter and collapse changes only re-run
 * ApplyFilter and UpdateStatusText. Enabling, disabling and clearing go through the service first
 * and re-read the log after a 100 ms delay.
 */
using Microsoft.Win32;
using MelsaRa.ShutUp10.Lib.Premium.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Properties;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Main;

/// <summary>
/// Logic for the log tab
/// </summary>
public partial class PremiumLogTab : UserControl
{
    /// <summary>
    /// Single LogManager used for reading, filtering, collapsing and every service request made by
    /// this tab.
    /// </summary>
    private readonly LogManager _logManager;
    /// <summary>
    /// Every read entry wrapped as a view model, newest first; this is the unfiltered source that
    /// ApplyFilter and UpdateStatusText work from.
    /// </summary>
    private ObservableCollection<LogEntryViewModel> _logEntries;
    /// <summary>
    /// Bound to the grid once in the constructor and never reassigned, only cleared and refilled,
    /// so the grid keeps showing this same instance.
    /// </summary>
    private ObservableCollection<LogEntryViewModel> _filteredLogEntries;
    /// <summary>
    /// Raw entries from the latest read, in the order LogManager returned them; replaced on each
    /// refresh.
    /// </summary>
    private List<LogEntry> _allLogEntries;

    public PremiumLogTab()
    {
        InitializeComponent();
        _logManager = new LogManager();
        _logEntries = new ObservableCollection<LogEntryViewModel>();
        _filteredLogEntries = new ObservableCollection<LogEntryViewModel>();
        _allLogEntries = new List<LogEntry>();

        // Binding happens once here, so later updates must change this collection's contents
        // rather than swap in a new one.
        LogEntriesDataGrid.ItemsSource = _filteredLogEntries;

        InitializeFilterComboBox();
    }

    /// <summary>
    /// Initializes the filter combo box with all filter options
    /// </summary>
    private void InitializeFilterComboBox()
    {
        // Option order matters: the specific filters come first and All is appended last, so the
        // default selection below can use the last index.
        List<FilterOption> filterOptions = new List<FilterOption>
        {
            new FilterOption { Type = LogFilterType.RegistryOnly, DisplayName = Properties.Resources.PremiumLog_Filter_RegistryOnly },
            new FilterOption { Type = LogFilterType.UserOnly, DisplayName = Properties.Resources.PremiumLog_Filter_UserOnly },
        };

        // The messages-only filter is offered only when the user setting allows client/service
        // messages to be seen.
        if (AppConfig.UserSettingsManager.UserSettings.ShowClientServiceMessagesFilter)
        {
            filterOptions.Add(new FilterOption { Type = LogFilterType.MessagesOnly, DisplayName = Properties.Resources.PremiumLog_Filter_MessagesOnly });
        }

        filterOptions.Add(new FilterOption { Type = LogFilterType.All, DisplayName = Properties.Resources.PremiumLog_Filter_All });

        FilterComboBox.ItemsSource = filterOptions;
        // With the setting off there are three options and index 2 is All; with it on there are
        // four and index 3 is All.
        FilterComboBox.SelectedIndex = filterOptions.Count - 1; // Default to "All Entries"
    }

    /// <summary>
    /// Handles the Loaded event to initialize the log entries
    /// </summary>
    private void PremiumLogTab_Loaded(object sender, RoutedEventArgs e)
    {
        // Reads the service's logging state before loading entries, so the checkbox matches the
        // entries shown.
        UpdateLoggingEnabledState();
        RefreshLogEntries();
    }

    /// <summary>
    /// Refreshes the log entries from the service
    /// </summary>
    public void RefreshLogEntries()
    {
        try
        {
            // Each refresh replaces the whole snapshot rather than appending to it.
            _allLogEntries = _logManager.ReadAllEntries();
            _logEntries.Clear();

            // Convert to view models (newest first)
            foreach (var entry in _allLogEntries.OrderByDescending(e => e.Timestamp))
            {
                // The descending timestamp order makes index 0 the newest entry, which
                // ScrollToNewest relies on.
                _logEntries.Add(new LogEntryViewModel(entry));
            }

            // Filtering must run before the status update, because the status text reads the
            // filtered count.
            ApplyFilter();
            UpdateStatusText();

            // Auto-scroll to newest entry if enabled
            if (AutoScrollCheckBox.IsChecked == true && _filteredLogEntries.Count > 0)
            {
                ScrollToNewest();
            }
        }
        catch (Exception ex)
        {
            // Any failure in reading or filtering shows only in the status text, and the grid
            // keeps whatever the lists held when the exception was raised.
            UpdateStatusText(Properties.Resources.PremiumLog_Error_LoadingFailed + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Applies the current filter to the log entries
    /// </summary>
    private void ApplyFilter()
    {
        // Cleared first so each call rebuilds the visible list from scratch instead of adding to
        // it.
        _filteredLogEntries.Clear();

        var entriesToShow = _logEntries.AsEnumerable();

        // Apply collapse repeated entries if checked
        if (CollapseRepeatedCheckBox.IsChecked == true)
        {
            // Collapsing works on the plain entries; the result is matched back to view models
            // because the grid shows view models.
            var allEntries = _logEntries.Select(vm => vm.LogEntry).ToList();
            var collapsed = new HashSet<LogEntry>(_logManager.CollapseRepeatedEntries(allEntries));
            // This lookup relies on LogEntry equality, so a view model survives only if
            // CollapseRepeatedEntries returns an entry equal to its own. Filtering _logEntries
            // keeps the newest-first order, and the query is evaluated lazily in the loop below.
            entriesToShow = _logEntries.Where(vm => collapsed.Contains(vm.LogEntry));
        }

        // Apply filter type
        if (FilterComboBox.SelectedItem is FilterOption filterOption)
        {
            LogFilterType filterType = filterOption.Type;
            // Read once per call and used only by the All case.
            bool hideClientServiceMessages = !AppConfig.UserSettingsManager.UserSettings.ShowClientServiceMessagesFilter;

            foreach (var vm in entriesToShow)
            {
                bool shouldShow = false;

                // Each entry is tested on its own by wrapping it in a one-item list and asking
                // LogManager to filter it; a non-empty result means it matches.
                switch (filterType)
                {
                    case LogFilterType.RegistryOnly:
                        // Show only registry entries
                        shouldShow = _logManager.FilterEntries(new List<LogEntry> { vm.LogEntry }, LogFilterType.RegistryOnly).Any();
                        break;
                    case LogFilterType.UserOnly:
                        // Show only user changes
                        shouldShow = _logManager.FilterEntries(new List<LogEntry> { vm.LogEntry }, LogFilterType.UserOnly).Any();
                        break;
                    case LogFilterType.MessagesOnly:
                        // Show only Client-Service messages
                        shouldShow = _logManager.FilterEntries(new List<LogEntry> { vm.LogEntry }, LogFilterType.MessagesOnly).Any();
                        break;
                    // Example: with the setting off, hideClientServiceMessages is true, so a
                    // message entry gives false || !true = false and is hidden, while any other
                    // entry gives false || !false = true and is shown.
                    case LogFilterType.All:
                        // Show all entries, but if the client/service message filter is off,we want to hide them
                        shouldShow = !hideClientServiceMessages || !_logManager.FilterEntries(new List<LogEntry> { vm.LogEntry }, LogFilterType.MessagesOnly).Any();
                        break;
                    // An unknown filter type hides nothing.
                    default:
                        shouldShow = true;
                        break;
                }

                if (shouldShow)
                {
                    _filteredLogEntries.Add(vm);
                }
            }
        }
        else
        {
            // No filter, show all entries
            foreach (var vm in entriesToShow)
            {
                _filteredLogEntries.Add(vm);
            }
        }
    }

    /// <summary>
    /// Scrolls the DataGrid to show the newest entry
    /// </summary>
    private void ScrollToNewest()
    {
        // Guards against an empty list, because the filter handlers call this without checking the
        // count themselves.
        if (_filteredLogEntries.Count > 0)
        {
            // Since entries are sorted newest first, the first entry is the newest
            LogEntriesDataGrid.ScrollIntoView(_filteredLogEntries[0]);
        }
    }

    /// <summary>
    /// Updates the status text with current entry count
    /// </summary>
    /// <param name="errorMessage">Optional error message to display</param>
    private void UpdateStatusText(string errorMessage = null)
    {
        // A non-empty error message takes the place of the counts entirely.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            StatusText.Text = errorMessage;
        }
        else
        {
            int totalCount = _filteredLogEntries.Count;
            // The reference count leaves out client/service messages when the setting hides them.
            // Example: 10 entries, 3 of them messages, setting off, gives 7; with All selected and
            // no collapsing, 7 are shown and the plain count format is used. With a filter showing
            // 4, the filtered format gets 4 and 7.
            int originalCount = AppConfig.UserSettingsManager.UserSettings.ShowClientServiceMessagesFilter ? _logEntries.Count : _logEntries.Count - _logManager.FilterEntries(_logEntries.Select(e => e.LogEntry).ToList(), LogFilterType.MessagesOnly).Count;
            // string.Format throws FormatException if the localized text has placeholders that do
            // not fit these arguments, so plain numbers are used as a fallback.
            try
            {
                if (totalCount == originalCount)
                {
                    StatusText.Text = string.Format(Properties.Resources.PremiumLog_Status_EntryCount, originalCount);
                }
                else
                {
                    StatusText.Text = string.Format(Properties.Resources.PremiumLog_Status_Filtered, totalCount, originalCount);
                }
            }
            catch (FormatException)
            {
                StatusText.Text = $"{totalCount} / {originalCount}";
            }
        }
    }

    /// <summary>
    /// Updates the enabled state display based on the current logging status
    /// </summary>
    private void UpdateLoggingEnabledState()
    {
        // Shows what the service reports, not what the user last clicked.
        EnableLoggingCheckBox.IsChecked = _logManager.IsLoggingEnabled();
    }

    /// <summary>
    /// Handles FilterComboBox selection changed event
    /// </summary>
    private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rebuilds the view from the existing entries without reading the log again.
        try
        {
            ApplyFilter();
            UpdateStatusText();
            
            // Auto-scroll to newest after filter changes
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
    /// Handles CollapseRepeatedCheckBox click event
    /// </summary>
    private void CollapseRepeatedCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Same sequence as a filter change: the collapse setting is read inside ApplyFilter.
        try
        {
            ApplyFilter();
            UpdateStatusText();
            
            // Auto-scroll to newest after filter changes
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
    /// Handles the EnableLoggingCheckBox click event
    /// </summary>
    private void EnableLoggingCheckBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // When the click handler runs, IsChecked already holds the new state, so this is the
            // state being requested.
            bool isEnabled = EnableLoggingCheckBox.IsChecked == true;
            bool success;
            
            if (isEnabled)
            {
                success = _logManager.EnableLogging();
            }
            else
            {
                success = _logManager.DisableLogging();
            }

            // On failure the checkbox is set back to the opposite of what was requested.
            if (!success)
            {
                // Revert checkbox state if service communication failed
                EnableLoggingCheckBox.IsChecked = !isEnabled;
                MessageBoxEx.Show(
                    Properties.Resources.PremiumLog_Error_ServiceCommunication,
                    Properties.Resources.PremiumLog_Error_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            else
            {
                // Refresh log entries after a short delay to allow service to process the change
                System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
                {
                    try
                    {
                        // The continuation may run off the UI thread, so the refresh is marshalled
                        // through the Dispatcher. A failure here is only written to the debug log
                        // because no dialog is shown.
                        Dispatcher.Invoke(() => RefreshLogEntries());
                    }
                    catch(Exception ex)
                    {
                        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("Failed to refresh log entries: " + ex.Message);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the service call show a dialog, but the checkbox is not reverted on
            // this path.
            MessageBoxEx.Show(
                Properties.Resources.PremiumLog_Error_ServiceCommunication + ": " + ex.Message,
                Properties.Resources.PremiumLog_Error_Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    /// <summary>
    /// Handles the ClearLogButton click event
    /// </summary>
    private void ClearLogButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Nothing is cleared unless the user confirms with Yes.
            var result = MessageBoxEx.Show(
                Properties.Resources.PremiumLog_Confirm_ClearLog,
                Properties.Resources.PremiumLog_Confirm_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question
            );

            if (result == MessageBoxResult.Yes)
            {
                // A false result means the service did not carry out the clear, and the displayed
                // entries are left unchanged.
                bool success = _logManager.ClearLog();
                if (!success)
                {
                    MessageBoxEx.Show(
                        Properties.Resources.PremiumLog_Error_ServiceCommunication,
                        Properties.Resources.PremiumLog_Error_Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
                else
                {
                    // Refresh log entries after a short delay to allow service to process the change
                    System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
                    {
                        try
                        {
                            // As with logging changes, the delayed refresh is marshalled to the UI
                            // thread, and its failures go only to the debug log.
                            Dispatcher.Invoke(() => RefreshLogEntries());
                        }
                        catch(Exception ex)
                        {
                            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Debug("Failed to refresh log entries: " + ex.Message);
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Covers failures in the dialogs or the clear call; the grid is not refreshed on this
            // path.
            MessageBoxEx.Show(
                Properties.Resources.PremiumLog_Error_ClearFailed + ": " + ex.Message,
                Properties.Resources.PremiumLog_Error_Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    /// <summary>
    /// Handles the RefreshButton click event
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-reads both the logging state and the entries, the same as on load.
        UpdateLoggingEnabledState();
        RefreshLogEntries();
    }

    /// <summary>
    /// Wrapper class for ComboBox filter options
    /// </summary>
    private class FilterOption
    {
        /// <summary>
        /// Matched in ApplyFilter's switch to pick the filtering rule.
        /// </summary>
        public LogFilterType Type { get; set; }
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// The combo box uses ToString for its text when no other display binding is set, so this
        /// returns the localized name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
