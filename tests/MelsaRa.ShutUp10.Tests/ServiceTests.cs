/*
 * Runs TALVIRA10Service inside the test process on a named pipe unique to each test. Each test
 * drives it through PipeClient and GlobalServiceManager, then checks the effects in the registry,
 * in the global settings file reloaded from disk and in the JSON-lines change log. The constructor
 * swaps the static pipe name and the change-log configuration hook before any service starts.
 * Dispose stops the service first and only then puts both back. ChangeLog and WaitForLogEntry read
 * the log, polling because entries are written after the answer. One test drives
 * LongOperationJobManager directly, without the service.
 */
using System.IO.Pipes;
using System.Text.Json;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Service;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.Service.Lib.Jobs;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using MelsaRa.ShutUp10.Service.Lib.Messaging;
using MelsaRa.ShutUp10.Service.Lib.Pipe;
using Microsoft.Win32;

namespace MelsaRa.ShutUp10.Tests;

/// <summary>
/// The service as the host starts it (TALVIRA10Service), on a pipe of its own, driven through the
/// clients the app and the premium library use. Registry stand-in, engine files and the change log
/// live in a temporary folder.
/// </summary>
[Collection("Engine")]
public class ServiceTests : IDisposable
{
    /// <summary>
    /// Machine-wide keys under Registry.LocalMachine. P015 switches the webcam consent value, and
    /// the restore-point job touches the restore frequency.
    /// </summary>
    private const string WebcamKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";
    private const string SystemRestoreKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";

    private readonly EngineTestFolder _temp = new("service-tests");
    /// <summary>
    /// Kept so Dispose can put back the static pipe name for the other tests in the collection.
    /// </summary>
    private readonly string _previousPipeName;
    private readonly string _changeLogPath;
    /// <summary>
    /// Null until StartService. Dispose uses null-conditional calls, so a test that never starts
    /// the service, such as the job-manager test, still cleans up.
    /// </summary>
    private TALVIRA10Service? _service;

    public ServiceTests()
    {
        _previousPipeName = Config.PipeName;
        // A fresh name per test keeps this service from meeting any other listener on the previous
        // name.
        Config.PipeName = "service-tests-" + Guid.NewGuid().ToString("N");
        _changeLogPath = Path.Combine(_temp.Folder, "logs", SharedGlobals.RegistryChangesLogFileName);
        // The hook runs when the service sets up its logger. It sends the diagnostics log into the
        // temp folder with the arguments shown and returns the change-log path that ChangeLog
        // reads.
        RegistryChangeLogger.ConfigureLogging = logger =>
        {
            logger.ConfigureLog4Net(Path.Combine(_temp.Folder, "logs"), Config.ServiceDiagnosticsLogFileName, 1, "1MB");
            return _changeLogPath;
        };
    }

    public void Dispose()
    {
        // The service is stopped before the hook and the pipe name are reset, so while it shuts
        // down it still uses this test's settings.
        _service?.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        _service?.Dispose();
        RegistryChangeLogger.ConfigureLogging = null;
        Config.PipeName = _previousPipeName;
        _temp.Dispose();
    }

    private void StartService()
    {
        _service = new TALVIRA10Service();
        // Blocks until StartAsync completes; the tests send requests straight after, with no wait
        // of their own.
        _service.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Sends an action name through PipeClient, for requests used here without a
    /// GlobalServiceManager wrapper. The answer comes back as an object, so tests compare it with
    /// true, false or a status string.
    /// </summary>
    private static object? Send(string action, string id = "", bool? enable = null)
    {
        using var client = new PipeClient();
        return client.SendRequest(new RegistryMessageID { Action = action, ID = id, Enable = enable });
    }

    /// <summary>
    /// Loads the file anew each time, so assertions see what the service saved, not an in-memory
    /// copy.
    /// </summary>
    private static GlobalSettings SavedGlobalSettings()
    {
        var manager = new GlobalSettingsManager();
        manager.Load();
        return manager.GlobalSettings;
    }

    /// <summary>
    /// One JSON LogEntry per line. Blank lines are skipped, and a missing file counts as an empty
    /// log.
    /// </summary>
    private List<LogEntry> ChangeLog() => File.Exists(_changeLogPath)
        ? File.ReadAllLines(_changeLogPath).Where(l => l.Length > 0).Select(l => JsonSerializer.Deserialize<LogEntry>(l)!).ToList()
        : new List<LogEntry>();

    /// <summary>The log is written after the answer; waits until the entry shows up.</summary>
    private LogEntry? WaitForLogEntry(Func<LogEntry, bool> match)
    {
        // 50 tries 50 ms apart give up after about 2.5 seconds. A null result is what the
        // disabled-logging test expects, so that test waits the full time.
        for (int i = 0; i < 50; i++)
        {
            var entry = ChangeLog().FirstOrDefault(match);
            if (entry != null)
                return entry;
            Thread.Sleep(50);
        }
        return null;
    }

    private static string? WebcamValue()
    {
        // Yields null when the key or the value is missing, or when the value is not a string.
        using var key = Registry.LocalMachine.OpenSubKey(WebcamKey);
        return key?.GetValue("Value") as string;
    }

    [Fact]
    public void Start_AnswersHelloCapabilitiesAndJobStatus()
    {
        StartService();

        Assert.True(GlobalServiceManager.IsServiceAvailable());
        Assert.True(GlobalServiceManager.IsAcceptExternalChangesSupported);
        // An unknown job ID gets the unknown status rather than an error.
        Assert.Equal(LongOperationJobManager.StatusUnknown, Send("GetJobStatus", "no-such-job"));
        // This entry shows that the ConfigureLogging hook ran and pointed the change log into the
        // temp folder.
        Assert.Contains(ChangeLog(), e => e.MessageKey == "Log.ServiceStarted" && e.EntryType == LogEntryType.Info);
    }

    [Fact]
    public void SetEnabled_WritesRegistryPersistsEnforcedStateAndLogsChange()
    {
        StartService();

        Assert.True(GlobalServiceManager.SetEnabled("P015", true));

        // Enabling P015 writes Deny; the factory reset test below expects Allow back.
        Assert.Equal("Deny", WebcamValue());
        var enforced = Assert.Single(SavedGlobalSettings().EnforcedSettings, e => e.ID == "P015");
        Assert.True(enforced.Value);
        var logged = WaitForLogEntry(e => e.SettingId == "P015" && e.EntryType == LogEntryType.SettingApplied);
        Assert.NotNull(logged);
        // A change requested through GlobalServiceManager is logged with the manual source.
        Assert.Equal(ChangeSource.Manual, logged!.Source);
    }

    [Fact]
    public void SetEnabled_KeepsStateUnderCanonicalIdWhateverTheCasing()
    {
        StartService();

        // Lower-case ID in, upper-case ID stored: the service saves the ID in its catalogue form.
        Assert.True(GlobalServiceManager.SetEnabled("p015", true));

        Assert.Contains(SavedGlobalSettings().EnforcedSettings, e => e.ID == "P015" && e.Value);
    }

    [Fact]
    public void ResetToFactory_RestoresDefaultAndDropsEnforcedState()
    {
        StartService();
        Assert.True(GlobalServiceManager.SetEnabled("P015", true));

        Assert.True(GlobalServiceManager.ResetToFactory("P015"));

        Assert.Equal("Allow", WebcamValue());
        Assert.DoesNotContain(SavedGlobalSettings().EnforcedSettings, e => e.ID == "P015");
        Assert.NotNull(WaitForLogEntry(e => e.SettingId == "P015" && e.MessageKey == "Log.SettingReset"));
    }

    [Fact]
    public void CleanupResidualPolicySubKeys_DeletesEmptyPolicyKeysOfTheMask()
    {
        // An empty policy key made before start; the null open below shows the cleanup removed it.
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo")!.Dispose();
        StartService();

        // The mask travels as the decimal string of the enum value.
        Assert.Equal(true, Send("CleanupResidualPolicySubKeys", ((int)RecommendationType.Recommended).ToString()));

        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo");
        Assert.Null(key);
        Assert.Equal(false, Send("CleanupResidualPolicySubKeys", "8"));
    }

    [Fact]
    public void Start_MergesPendingEnforcementJournal()
    {
        // Written in lower case before the service starts. Startup merges it under P005 and
        // consumes the journal, so TryRead then finds nothing.
        PendingEnforcementJournal.Append("p005", true);

        StartService();

        Assert.Contains(SavedGlobalSettings().EnforcedSettings, e => e.ID == "P005" && e.Value);
        Assert.False(PendingEnforcementJournal.TryRead(out _, out _));
    }

    [Fact]
    public void ReloadConfiguration_PicksUpJournalWrittenWhileRunning()
    {
        StartService();
        // Appended after start, so only the reload request can bring it in.
        PendingEnforcementJournal.Append("P009", false);

        Assert.Equal(true, Send("ReloadConfiguration"));

        Assert.Contains(SavedGlobalSettings().EnforcedSettings, e => e.ID == "P009" && !e.Value);
        Assert.Contains(ChangeLog(), e => e.MessageKey == "Log.ConfigurationReloaded");
    }

    [Fact]
    public void EnforcementRequests_ArePersistedInGlobalSettingsFile()
    {
        StartService();

        Assert.True(GlobalServiceManager.SetProfileEnforcement(true));
        // The argument is the mode number and a delay in seconds joined by a bar; 45 comes back as
        // SmartEnforcementDelaySeconds.
        Assert.Equal(true, Send("SetEnforcementMode", $"{(int)EnforcementMode.All}|45"));
        Assert.True(GlobalServiceManager.SetAcceptExternalChanges(true));
        Assert.True(GlobalServiceManager.SetHybridMode(true));
        // A null value leaves the setting out of the enforced list instead of storing it.
        Assert.True(GlobalServiceManager.PersistEnforcedSettings(new Dictionary<string, bool?> { ["P010"] = true, ["P001"] = false, ["P005"] = null }));

        var saved = SavedGlobalSettings();
        Assert.True(saved.ProfileEnforcementEnabled);
        Assert.Equal(EnforcementMode.All, saved.ProfileEnforcementMode);
        Assert.Equal(45, saved.SmartEnforcementDelaySeconds);
        Assert.True(saved.AcceptExternalChanges);
        Assert.True(saved.HybridModeEnabled);
        Assert.Contains(saved.EnforcedSettings, e => e.ID == "P010" && e.Value);
        Assert.Contains(saved.EnforcedSettings, e => e.ID == "P001" && !e.Value);
        Assert.DoesNotContain(saved.EnforcedSettings, e => e.ID == "P005");
    }

    [Fact]
    public void AppSettingsRequests_ArePersistedInGlobalSettingsFile()
    {
        StartService();
        // A fixed UTC time lets the round trip be compared exactly after ToUniversalTime.
        var lastCheck = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

        Assert.True(GlobalServiceManager.UpdateNotificationSettings(new NotificationSettings { Enabled = false, AggregationIntervalSeconds = 90, SuppressionThreshold = 3, SuppressionWindowMinutes = 20, PersistNotificationHistory = false, PerSettingCooldownMinutes = 5 }));
        Assert.True(GlobalServiceManager.UpdateUpdateCheck(new MelsaRa.License.SharedLib.Data.UpdateCheck { DoCheckOnline = false, _VersionChecked = "1.2", IsUpdateAvailable = true, _NewVersionAvailable = "1.3", TimeStampLastCheck = lastCheck }));
        Assert.True(GlobalServiceManager.StoreLicense("licence text"));
        Assert.True(GlobalServiceManager.ClearHybridModeSuppressions());

        var saved = SavedGlobalSettings();
        Assert.False(saved.NotificationSettings.Enabled);
        Assert.Equal(90, saved.NotificationSettings.AggregationIntervalSeconds);
        Assert.Equal(3, saved.NotificationSettings.SuppressionThreshold);
        Assert.Equal(20, saved.NotificationSettings.SuppressionWindowMinutes);
        Assert.False(saved.NotificationSettings.PersistNotificationHistory);
        Assert.Equal(5, saved.NotificationSettings.PerSettingCooldownMinutes);
        Assert.False(saved.UpdateCheck.DoCheckOnline);
        Assert.Equal("1.2", saved.UpdateCheck._VersionChecked);
        Assert.True(saved.UpdateCheck.IsUpdateAvailable);
        Assert.Equal("1.3", saved.UpdateCheck._NewVersionAvailable);
        Assert.Equal(lastCheck, saved.UpdateCheck.TimeStampLastCheck?.ToUniversalTime());
        // NewName was never set in the request, so it must stay null after the round trip.
        Assert.Null(saved.UpdateCheck.NewName);
        Assert.Equal("licence text", saved.License);
        Assert.Empty(saved.HybridModeSuppressedSettings);
    }

    [Fact]
    public void Logging_SwitchesChangeEntriesOffAndOnAndClears()
    {
        StartService();

        // The switch is saved to the settings file and also takes effect at once: the next change
        // leaves no P015 entry.
        Assert.Equal(true, Send("DisableLogging"));
        Assert.False(SavedGlobalSettings().RegistryChangeLoggingEnabled);
        Assert.True(GlobalServiceManager.SetEnabled("P015", true));
        Assert.Null(WaitForLogEntry(e => e.SettingId == "P015"));

        Assert.Equal(true, Send("EnableLogging"));
        Assert.True(SavedGlobalSettings().RegistryChangeLoggingEnabled);
        Assert.True(GlobalServiceManager.SetEnabled("P015", false));
        // Turning the setting back off is logged as an undo.
        Assert.NotNull(WaitForLogEntry(e => e.SettingId == "P015" && e.EntryType == LogEntryType.SettingUndone));

        Assert.Equal(true, Send("ClearLog"));
        Assert.DoesNotContain(ChangeLog(), e => e.SettingId == "P015");
    }

    [Fact]
    public void StartedJob_IsPolledToItsEndStatus()
    {
        // Set first so the test can check that the value is the same after the job, whatever the
        // job's outcome.
        using (var key = Registry.LocalMachine.CreateSubKey(SystemRestoreKey))
            key.SetValue("SystemRestorePointCreationFrequency", 1440, RegistryValueKind.DWord);
        StartService();

        // The job runs in the background; the request answers at once with the job ID as a string.
        var jobId = Assert.IsType<string>(Send("StartCreateSystemRestorePoint", "test"));
        string? status = null;
        // Polls up to 100 times, 50 ms apart, while the status is running; status keeps the last
        // answer when the loop ends.
        for (int i = 0; i < 100 && (status = Send("GetJobStatus", jobId) as string) == LongOperationJobManager.StatusRunning; i++)
            Thread.Sleep(50);

        // WMI restore points exist on Windows only; elsewhere the job ends in its failure status.
        Assert.Contains(status, new[] { LongOperationJobManager.StatusSucceeded, LongOperationJobManager.StatusFailed });
        // The once-a-day limit lifted for the call is put back either way.
        using var restored = Registry.LocalMachine.OpenSubKey(SystemRestoreKey);
        Assert.Equal(1440, restored!.GetValue("SystemRestorePointCreationFrequency"));
    }

    [Fact]
    public void JobManager_RefusesSecondJobWhileOneRuns()
    {
        // Driven directly, without the pipe.
        var manager = new LongOperationJobManager(600000);
        using var release = new ManualResetEventSlim();

        // The first job blocks on the event for at most 5 seconds, keeping the manager busy, so
        // the second start is refused with null.
        var first = manager.TryStartJob("first", () => release.Wait(5000));
        Assert.NotNull(first);
        Assert.Null(manager.TryStartJob("second", () => true));
        Assert.Equal(LongOperationJobManager.StatusRunning, manager.GetStatus(first!));

        release.Set();
        // Once released, the job returns true, which the manager reports as success.
        SpinWait.SpinUntil(() => manager.GetStatus(first!) != LongOperationJobManager.StatusRunning, 5000);
        Assert.Equal(LongOperationJobManager.StatusSucceeded, manager.GetStatus(first!));
        // With the first job ended, a new one starts again, even one that throws; its status is
        // not checked.
        Assert.NotNull(manager.TryStartJob("third", () => throw new InvalidOperationException()));
    }

    [Fact]
    public void BadRequests_AreRefusedAndServiceKeepsAnswering()
    {
        StartService();

        // Each malformed or unknown request is answered with false instead of ending the service.
        Assert.Equal(false, Send("NoSuchAction"));
        Assert.False(GlobalServiceManager.SetEnabled("NO-SUCH-SETTING", true));
        Assert.Equal(false, Send("SetEnforcementMode", "fast|30"));
        Assert.Equal(false, Send("SetEnforcementMode", $"{(int)EnforcementMode.Smart}|30"));
        Assert.Equal(false, Send("UpdateNotificationSettings", "True|0|5|60"));
        Assert.Equal(false, Send("PersistEnforcedSettings", "P015=maybe|=true"));

        // A frame that is no request: the connection is dropped without an answer.
        using (var raw = new NamedPipeClientStream(".", Config.PipeName, PipeDirection.InOut))
        {
            // Goes around PipeClient to write bytes that form no request.
            raw.Connect(3000);
            raw.Write(new byte[] { 5, 0, 0, 0, (byte)'{', (byte)'x', (byte)'x', (byte)'x', (byte)'x' });
            raw.Flush();
            // -1 from ReadByte means the server closed the pipe without sending anything.
            Assert.Equal(-1, raw.ReadByte());
        }

        // The service still answers afterwards, so a dropped connection does not stop it.
        Assert.True(GlobalServiceManager.IsServiceAvailable());
    }
}
