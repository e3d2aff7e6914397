/*
 * Fills four text areas of a statistics panel from the entries read through LogManager and from
 * the values in Globals. It refreshes once when the control is loaded and again whenever
 * UpdateStatistics is called. UpdateStatistics runs the four update steps in a fixed order. Each
 * step catches its own exceptions, logs them at debug level and shows a fallback value, so a
 * failure in one step does not stop the later ones. Up to three steps call ReadAllEntries on their
 * own, so one refresh can read the log up to three times.
 */
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Premium.Logic;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using MelsaRa.Shared.Lib.Base.Logging;
using System.Linq;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls;

/// <summary>
/// Displays privacy settings statistics including protection status and change metrics.
/// Shows service protection duration, enforcement status, manual intervention count, and automatic service changes.
/// </summary>
public partial class StatisticsControl : UserControl
{
    /// <summary>
    /// Created once in the constructor and reused by every refresh.
    /// </summary>
    private readonly LogManager _logManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="StatisticsControl"/> with log manager integration.
    /// Sets up UI components for displaying protection status and operational statistics.
    /// </summary>
    public StatisticsControl()
    {
        InitializeComponent();
        _logManager = new LogManager();
        // WPF can raise Loaded more than once, for example when the control is added to the visual
        // tree again, and each time the statistics are read again.
        Loaded += StatisticsControl_Loaded;
    }

    private void StatisticsControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        UpdateStatistics();
    }

    /// <summary>
    /// Refreshes all displayed statistics including service status, enforcement state, and change counts.
    /// Updates UI elements with current metrics from protection logs and settings.
    /// </summary>
    public void UpdateStatistics()
    {
        // The inner steps handle their own exceptions, so this only catches what escapes them,
        // such as an exception thrown while a catch block writes its fallback text.
        try
        {
            UpdateServiceStatus();
            UpdateEnforcementStatus();
            UpdateManualChanges();
            UpdateAutomaticChanges();
        }
        catch (System.Exception ex)
        {
            Internals.Log?.Debug($"Error updating statistics: {ex.Message}");
        }
    }

    private void UpdateServiceStatus()
    {
        try
        {
            if (Globals.IsServiceAvailable)
            {
                var entries = _logManager.ReadAllEntries();
                // The newest Info entry is taken as the activation time. If the log has no Info
                // entries, the result is null and the plain running text is shown instead.
                var lastActivation = entries
                    .Where(e => e.EntryType == LogEntryType.Info)
                    .OrderByDescending(e => e.Timestamp)
                    .FirstOrDefault();

                if (lastActivation != null)
                {
                    var activationTime = lastActivation.Timestamp.ToLocalTime();
                    var duration = System.DateTime.Now - activationTime;

                    string durationText;
                    // The largest whole unit is chosen and the cast truncates the value. For
                    // example, 26 hours gives TotalDays 1.08, which shows 1 day. 90 minutes shows
                    // 1 hour, and 59 minutes shows 59 minutes.
                    if (duration.TotalDays >= 1)
                        durationText = string.Format(Properties.Resources.Statistics_ServiceRunning_Days, (int)duration.TotalDays);
                    else if (duration.TotalHours >= 1)
                        durationText = string.Format(Properties.Resources.Statistics_ServiceRunning_Hours, (int)duration.TotalHours);
                    else
                        durationText = string.Format(Properties.Resources.Statistics_ServiceRunning_Minutes, (int)duration.TotalMinutes);

                    ServiceStatusText.Text = durationText;
                }
                else
                {
                    ServiceStatusText.Text = Properties.Resources.Statistics_ServiceRunning;
                }
            }
            else
            {
                ServiceStatusText.Text = Properties.Resources.Statistics_ServiceNotAvailable;
            }
        }
        catch (System.Exception ex)
        {
            Internals.Log?.Debug($"Error updating service status: {ex.Message}");
            ServiceStatusText.Text = Properties.Resources.Statistics_ServiceUnknown;
        }
    }

    private void UpdateEnforcementStatus()
    {
        try
        {
            // A missing settings manager or settings object is treated as enforcement disabled.
            var enforcementEnabled = Globals.GlobalSettingsManager?.GlobalSettings?.ProfileEnforcementEnabled ?? false;

            if (enforcementEnabled)
            {
                // Only settings whose Enabled value equals true are counted.
                var protectedCount = Globals.SettingCollection.Count(s => s.Enabled == true);
                EnforcementText.Text = string.Format(Properties.Resources.Statistics_EnforcementEnabled, protectedCount);
            }
            else
            {
                EnforcementText.Text = Properties.Resources.Statistics_EnforcementDisabled;
            }
        }
        catch (System.Exception ex)
        {
            Internals.Log?.Debug($"Error updating enforcement status: {ex.Message}");
            EnforcementText.Text = Properties.Resources.Statistics_EnforcementUnknown;
        }
    }

    private void UpdateManualChanges()
    {
        try
        {
            var entries = _logManager.ReadAllEntries();
            // Grouping by SettingId counts distinct settings, not entries. Three manual entries
            // for one setting plus one entry for another setting give 2. Entries of all three
            // change types count, but only when their source is Manual.
            var manualCount = entries
                .Where(e => (e.EntryType == LogEntryType.Change || e.EntryType == LogEntryType.ChangeApplied || e.EntryType == LogEntryType.ChangeFailed) && e.Source == ChangeSource.Manual)
                .GroupBy(e => e.SettingId)
                .Count();

            ManualChangesText.Text = manualCount.ToString();
        }
        catch (System.Exception ex)
        {
            Internals.Log?.Debug($"Error updating manual changes: {ex.Message}");
            // On failure the count shows as zero rather than staying blank or stale.
            ManualChangesText.Text = "0";
        }
    }

    private void UpdateAutomaticChanges()
    {
        try
        {
            var entries = _logManager.ReadAllEntries();
            // Counts distinct settings that have a ServiceChanged entry from the Service source,
            // in the same way as the manual count.
            var detectedServices = entries
                .Where(e => e.EntryType == LogEntryType.ServiceChanged && e.Source == ChangeSource.Service)
                .GroupBy(e => e.SettingId)
                .Count();

            // A zero count hides the whole panel, so zero is never displayed. The text keeps its
            // previous value while the panel is hidden.
            if (detectedServices > 0)
            {
                AutomaticChangesPanel.Visibility = System.Windows.Visibility.Visible;
                AutomaticChangesText.Text = detectedServices.ToString();
            }
            else
            {
                AutomaticChangesPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        catch (System.Exception ex)
        {
            Internals.Log?.Debug($"Error updating automatic changes: {ex.Message}");
            AutomaticChangesPanel.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
