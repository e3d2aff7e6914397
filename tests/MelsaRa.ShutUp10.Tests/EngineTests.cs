using System.Text.Json;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Engine.SecureBootCertificates;
using MelsaRa.ShutUp10.Lib.Engine.WinSys;
using Microsoft.Win32;

namespace MelsaRa.ShutUp10.Tests;

/// <summary>
/// The engine as the service and the app use it: catalogue settings written to and read from the
/// registry stand-in (a file in a temporary folder), and the global settings file.
/// </summary>
[Collection("Engine")]
public class EngineTests : IDisposable
{
    private const string PolicyCredUI = @"SOFTWARE\Policies\Microsoft\Windows\CredUI";
    private const string AdvertisingInfo = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
    private const string UserSid = "S-1-5-21-1000-2000-3000-1001";

    private readonly string _folder;
    private readonly string? _previousRegistryFile;
    private readonly string _previousDataPath;

    public EngineTests()
    {
        _folder = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_folder);
        _previousRegistryFile = Environment.GetEnvironmentVariable("REGISTRY_STANDIN_FILE");
        Environment.SetEnvironmentVariable("REGISTRY_STANDIN_FILE", Path.Combine(_folder, "registry.json"));
        _previousDataPath = SharedConfig.CommonDataPath;
        SharedConfig.CommonDataPath = Path.Combine(_folder, "data");
        Globals.GetCurrentUserSID = null;
        Globals.AlternativeApplyActionToRegistry = null;
        Globals.GlobalSettingsManager = new GlobalSettingsManager();
        Globals.SettingCollection = new SettingCollection();
        Globals.SettingCollection.Init(true);
    }

    public void Dispose()
    {
        Globals.GetCurrentUserSID = null;
        Globals.AlternativeApplyActionToRegistry = null;
        SharedConfig.CommonDataPath = _previousDataPath;
        Environment.SetEnvironmentVariable("REGISTRY_STANDIN_FILE", _previousRegistryFile);
        Directory.Delete(_folder, true);
    }

    private static object? ReadValue(RegistryKey hive, string key, string name)
    {
        using var regKey = hive.OpenSubKey(key);
        return regKey?.GetValue(name);
    }

    [Fact]
    public void ToggleMachinePolicySetting_WritesRegistryAndReadsBack()
    {
        var setting = Globals.SettingCollection.ResolveById("s003")!;
        Assert.Equal("S003", setting.ID);
        Assert.True(setting.IsPolicy);
        Assert.False(setting.Enabled);

        Assert.True(setting.SetEnabled(true));
        Assert.Equal(1, ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));
        Assert.True(setting.Enabled);
        Assert.True(setting.CurrentEnabledState);

        Assert.True(setting.SetEnabled(false));
        Assert.Null(ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));
        Assert.False(setting.CurrentEnabledState);
    }

    [Fact]
    public void UserSetting_WithPinnedSid_GoesToThatUsersHive()
    {
        Registry.Users.CreateSubKey(UserSid).Dispose();
        Globals.GetCurrentUserSID = () => UserSid;
        var setting = Globals.SettingCollection.ResolveById("P001")!;
        Assert.True(setting.IsForCurrentUser);

        Assert.True(setting.SetEnabled(true));

        Assert.Equal(0, ReadValue(Registry.Users, UserSid + "\\" + AdvertisingInfo, "Enabled"));
        Assert.Null(ReadValue(Registry.CurrentUser, AdvertisingInfo, "Enabled"));
        Assert.True(setting.CurrentEnabledState);
        Globals.GetCurrentUserSID = null;
        Assert.False(setting.CurrentEnabledState);
    }

    [Fact]
    public void UserSetting_OfUnloadedHive_IsRefusedAsHiveTeardown()
    {
        Globals.GetCurrentUserSID = () => UserSid;
        OORegistry.ClearLastWriteFailure();

        Assert.False(Globals.SettingCollection.ResolveById("P005")!.SetEnabled(true));

        Assert.Equal(RegistryWriteFailureKind.UserHiveUnavailable, OORegistry.LastWriteFailureKind);
        Assert.NotNull(OORegistry.LastWriteFailure);
        var blocked = new List<BlockedSettingEntry>();
        Assert.True(Globals.BlockedSettingsTracker.MarkRefused(blocked, "P005", OORegistry.LastWriteFailureKind, OORegistry.LastWriteFailure, "22631.1", DateTime.UtcNow));
        Assert.Equal(1, Globals.BlockedSettingsTracker.DropUserHiveTeardownEntries(blocked));
    }

    [Fact]
    public void BatchApply_ByRecommendation_EnablesOnlyThatLevel()
    {
        var collection = Globals.SettingCollection;
        var reports = new List<BatchProgressUpdate>();
        var progress = new SynchronousProgress(reports.Add);
        int expected = collection.Count(s => s.Recommendation == RecommendationType.Recommended && s.IsSettingActive);

        int changed = collection.SetEnabled(RecommendationType.Recommended, true, progress, CancellationToken.None);

        Assert.Equal(expected, changed);
        Assert.Equal(0, Globals.LastBatchRefusedCount);
        Assert.Equal(expected, reports.Count);
        Assert.Equal(expected, reports[^1].Total);
        Assert.True(collection.AreAllSettingsApplied(RecommendationType.Recommended));
        Assert.All(collection.Where(s => s.Recommendation != RecommendationType.Recommended), s => Assert.False(s.Enabled));
        Assert.True(collection.SetEnabled(RecommendationType.RecommendedAndLimited, true) > 0);
        Assert.True(collection.AreAllSettingsApplied(RecommendationType.Limited));
        Assert.Equal(0, collection.SetEnabled(RecommendationType.Recommended, true));
    }

    [Fact]
    public void BatchApply_ThroughService_CountsRefusalsAndMissingService()
    {
        var calls = new List<(string action, string id, bool? value)>();
        Globals.AlternativeApplyActionToRegistry = (action, id, value) =>
        {
            calls.Add((action, id, value));
            return id == "P001" ? false : id == "P005" ? null : true;
        };

        Globals.SettingCollection.SetEnabled(RecommendationType.Recommended, true, null, CancellationToken.None);

        Assert.Equal(2, Globals.LastBatchRefusedCount);
        Assert.All(calls, c => Assert.Equal(("SetEnabled", true), (c.action, c.value)));
        Assert.False(Globals.SettingCollection.ResolveById("P005")!.SetEnabled(true));
        Assert.True(Globals.LastApplyWasServiceUnavailable);
    }

    [Fact]
    public void ResetToFactory_RestoresDefaultsOrRemovesValues()
    {
        var collection = Globals.SettingCollection;
        collection.SetEnabled(RecommendationType.All, true);
        Assert.Equal(0, ReadValue(Registry.CurrentUser, AdvertisingInfo, "Enabled"));

        Assert.True(collection.ResolveById("P001")!.ResetToFactory());
        Assert.Equal(1, ReadValue(Registry.CurrentUser, AdvertisingInfo, "Enabled"));

        collection.ResetToFactory(RecommendationType.All, null, CancellationToken.None);
        Assert.Equal(0, Globals.LastBatchRefusedCount);
        Assert.Null(ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));
        Assert.Equal("Allow", ReadValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam", "Value"));
        Assert.All(collection.Where(s => s.IsSettingActive), s => Assert.False(s.Enabled));
        Assert.True(collection.HasNonPolicyRebootRequired);
    }

    [Fact]
    public void CleanupResidualPolicySubKeys_RemovesOnlyEmptyPolicyKeys()
    {
        var collection = Globals.SettingCollection;
        collection.ResolveById("S012")!.SetEnabled(true);
        collection.ResolveById("S014")!.SetEnabled(true);
        collection.ResolveById("S003")!.SetEnabled(true);
        collection.ResolveById("S012")!.SetEnabled(false);
        collection.ResolveById("S014")!.SetEnabled(false);

        Assert.True(collection.CleanupResidualPolicySubKeys(RecommendationType.All));

        Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\AppCompat"));
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(PolicyCredUI));
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft"));
    }

    [Fact]
    public void EditMode_BuffersChangesUntilApplied()
    {
        var collection = Globals.SettingCollection;
        collection.IsDeferredMode = true;
        collection.BufferChange("S003", true);
        collection.BufferChange("P001", true);
        collection.BufferChange("P001", false);

        Assert.Equal(1, collection.DeferredChangesCount);
        Assert.True(collection.GetBufferedValue("S003"));
        Assert.Null(ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));

        collection.ApplyBufferedChanges();

        Assert.Equal(0, collection.DeferredChangesCount);
        Assert.Equal(1, ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));
        collection.BufferChange("S012", true);
        Assert.Equal(new List<string> { "S012" }, collection.ClearBufferedChanges());
        Assert.False(collection.ResolveById("S012")!.CurrentEnabledState);
    }

    [Fact]
    public void SnapshotDiff_MarksSettingsChangedSinceLastStart()
    {
        var collection = Globals.SettingCollection;
        var snapshot = collection.GetRegSettings(false);
        collection.ResolveById("S003")!.SetEnabled(true);

        Assert.Equal(1, collection.DiffRegSettings(snapshot));
        Assert.True(collection.ResolveById("S003")!.ChangedComparedToLastStart);

        var baseline = snapshot.ToDictionary(e => e.ID!, e => e.Enabled);
        Assert.Equal(1, collection.FixDriftedSettings(baseline));
        Assert.False(collection.ResolveById("S003")!.CurrentEnabledState);
        Assert.False(collection.ResolveById("S003")!.ChangedComparedToLastStart);
    }

    [Fact]
    public void GlobalSettings_SurviveSaveAndLoad()
    {
        var manager = Globals.GlobalSettingsManager;
        Assert.Equal(GlobalSettingsManager.LoadResult.NotFound, manager.Load());
        var settings = manager.GlobalSettings;
        settings.ProfileEnforcementEnabled = true;
        settings.ProfileEnforcementMode = EnforcementMode.All;
        settings.HybridModeSuppressedSettings.Add("S003|" + UserSid);
        settings.EnforcedSettings.Add(new EnforcedSettingEntry { ID = "S003", Value = true });
        settings.NotificationSettings.SuppressionThreshold = 9;
        settings.UpdateCheck.IsUpdateAvailable = true;
        settings.License = "licence-text";

        Assert.True(manager.Save());

        var reloaded = new GlobalSettingsManager();
        Assert.Equal(GlobalSettingsManager.LoadResult.Success, reloaded.Load());
        var loaded = reloaded.GlobalSettings;
        Assert.True(loaded.ProfileEnforcementEnabled);
        Assert.Equal(EnforcementMode.Full, loaded.ProfileEnforcementMode);
        Assert.Equal(settings.HybridModeSuppressedSettings, loaded.HybridModeSuppressedSettings);
        Assert.Equal(("S003", true), (loaded.EnforcedSettings[0].ID, loaded.EnforcedSettings[0].Value));
        Assert.Equal(9, loaded.NotificationSettings.SuppressionThreshold);
        Assert.True(loaded.UpdateCheck.IsUpdateAvailable);
        Assert.Equal("licence-text", loaded.License);
    }

    [Fact]
    public void GlobalSettings_FailedSaveAndObsoleteValues()
    {
        File.WriteAllText(Path.Combine(_folder, "blocker"), string.Empty);
        SharedConfig.CommonDataPath = Path.Combine(_folder, "blocker");
        var manager = new GlobalSettingsManager();
        Assert.False(manager.Save());
        Assert.NotNull(manager.LastSaveError);

        SharedConfig.CommonDataPath = Path.Combine(_folder, "data");
        Directory.CreateDirectory(SharedConfig.CommonDataPath);
        File.WriteAllText(GlobalSettingsManager.GlobalSettingsFilePath, "{ \"ProfileEnforcementMode\": 3, \"EnforcedSettings\": null }");
        Assert.Equal(GlobalSettingsManager.LoadResult.Success, manager.Load());
        Assert.True(manager.GlobalSettings.MigrateObsoleteValues());
        Assert.Equal(EnforcementMode.OnlyEnabled, manager.GlobalSettings.ProfileEnforcementMode);
        Assert.Empty(manager.GlobalSettings.EnforcedSettings);
        Assert.False(manager.GlobalSettings.MigrateObsoleteValues());

        File.WriteAllText(GlobalSettingsManager.GlobalSettingsFilePath, "{ not json");
        Assert.Equal(GlobalSettingsManager.LoadResult.Error, manager.Load());
        Assert.False(manager.GlobalSettings.ProfileEnforcementEnabled);
    }

    [Fact]
    public void TamperBackoff_WaitsLongerAfterEachRevertThenAbandons()
    {
        var tracker = Globals.TamperProtectionBackoff;
        var entries = new List<TamperProtectedSettingEntry>();
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        Assert.Equal(TamperRevertOutcome.BackedOff, tracker.RecordRevert(entries, "S010", "reverted", "22631.1", now));
        Assert.Equal(TamperRevertOutcome.AlreadyRecorded, tracker.RecordRevert(entries, "s010", "reverted", "22631.1", now.AddSeconds(10)));
        Assert.Empty(TamperProtectionBackoffTracker.GetDueSettingIds(entries, "22631.1", now.AddMinutes(14)));
        Assert.Equal(new[] { "S010" }, TamperProtectionBackoffTracker.GetDueSettingIds(entries, "22631.1", now.AddMinutes(15)));
        Assert.Empty(TamperProtectionBackoffTracker.GetDueSettingIds(entries, "26100.1", now.AddMinutes(15)));

        Assert.True(tracker.RecordAttempt(entries, "S010", "22631.1", now.AddMinutes(15)));
        Assert.Empty(TamperProtectionBackoffTracker.GetDueSettingIds(entries, "22631.1", now.AddMinutes(16)));

        var outcome = TamperRevertOutcome.BackedOff;
        for (int i = 1; i < TamperProtectionBackoffTracker.MaxReverts; i++)
        {
            var previousNext = entries[0].NextAttemptUtc;
            outcome = tracker.RecordRevert(entries, "S010", "reverted", "22631.1", now.AddHours(i));
            if (outcome == TamperRevertOutcome.BackedOff)
                Assert.True(entries[0].NextAttemptUtc - now.AddHours(i) > previousNext - now.AddHours(i - 1) - TimeSpan.FromMinutes(15));
        }
        Assert.Equal(TamperRevertOutcome.Abandoned, outcome);
        Assert.True(TamperProtectionBackoffTracker.FindEntry(entries, "S010", "22631.1")!.Abandoned);
        Assert.Empty(TamperProtectionBackoffTracker.GetDueSettingIds(entries, "22631.1", now.AddYears(1)));
        Assert.Equal(1, tracker.DropEntriesFromOtherBuilds(entries, "26100.1"));
    }

    [Fact]
    public void BlockedSettings_RecordOncePerBuildAndClearOnSuccess()
    {
        var tracker = Globals.BlockedSettingsTracker;
        var entries = new List<BlockedSettingEntry>();

        Assert.False(tracker.MarkRefused(entries, "S003", RegistryWriteFailureKind.InvalidSetting, "bad", "22631.1", DateTime.UtcNow));
        Assert.True(tracker.MarkRefused(entries, "S003", RegistryWriteFailureKind.AccessDenied, "denied", "22631.1", DateTime.UtcNow));
        Assert.False(tracker.MarkRefused(entries, "s003", RegistryWriteFailureKind.AccessDenied, "denied", "22631.1", DateTime.UtcNow));
        Assert.True(tracker.IsBlocked(entries, "S003", "22631.1"));
        Assert.False(tracker.IsBlocked(entries, "S003", "26100.1"));
        Assert.Equal("denied", BlockedSettingsTracker.FindEntry(entries, "S003", "22631.1")!.Detail);

        Assert.True(tracker.ClearOnSuccess(entries, "S003"));
        Assert.False(tracker.IsBlocked(entries, "S003", "22631.1"));
    }

    [Fact]
    public void GpoOscillation_SuppressesAfterRepeatedRevertsPerUser()
    {
        var detector = new GpoOscillationDetector();
        for (int i = 1; i < GpoOscillationDetector.RevertThreshold; i++)
            Assert.False(detector.RecordRevertAndCheckSuppressed("S003", null));
        Assert.True(detector.RecordRevertAndCheckSuppressed("S003", null));
        Assert.True(detector.IsSuppressed("S003"));
        Assert.False(detector.IsSuppressed("S003", UserSid));

        var restored = new GpoOscillationDetector();
        restored.RestoreSuppressedSettings(detector.GetSuppressedSettingIds());
        Assert.True(restored.IsSuppressed("S003"));
        restored.ClearSuppression("S003", null);
        Assert.False(restored.IsSuppressed("S003"));
    }

    [Fact]
    public void SecureBootStatus_CombinesStateServicingValuesAndEvents()
    {
        SecureBootStatus Status(bool? enabled, SecureBootRegistryData registry, Func<SecureBootEventData> events) =>
            new SecureBootStatusProvider(new FakeChecker(enabled), new FakeRegistry(registry), new FakeEvents(events)).GetStatus();
        var none = () => new SecureBootEventData();

        Assert.Equal(SecureBootCertificateStatus.SecureBootDisabled, Status(false, new() { UpdateStatus = "Updated" }, none).Status);
        Assert.Equal(SecureBootCertificateStatus.Updated, Status(true, new() { Capable = 2 }, none).Status);
        Assert.Equal(SecureBootCertificateStatus.UpdatePendingWithError, Status(true, new() { UpdateStatus = "InProgress", UpdateError = 2 }, none).Status);
        Assert.Equal(SecureBootCertificateStatus.UpdateFailed, Status(true, new() { UpdateError = 5 }, none).Status);
        Assert.Equal(SecureBootCertificateStatus.Unknown, Status(null, new(), none).Status);

        var withEvents = Status(true, new(), () => new SecureBootEventData { LastEventId = 1801, UpdateRequiredEventPresent = true, UpdatedEventPresent = true });
        Assert.Equal(SecureBootCertificateStatus.UpdateRequired, withEvents.Status);
        Assert.True(withEvents.BothEventsPresent);

        var noLog = Status(true, new() { UpdateStatus = "NotStarted" }, () => throw new UnauthorizedAccessException("no log"));
        Assert.Equal(SecureBootCertificateStatus.UpdateRequired, noLog.Status);
        Assert.Equal("no log", noLog.EventLogError);
        Assert.Contains("\"Status\"", JsonSerializer.Serialize(noLog));
    }

    private sealed class SynchronousProgress(Action<BatchProgressUpdate> report) : IProgress<BatchProgressUpdate>
    {
        public void Report(BatchProgressUpdate value) => report(value);
    }

    private sealed class FakeChecker(bool? enabled) : ISecureBootChecker
    {
        public bool? IsSecureBootEnabled() => enabled;
    }

    private sealed class FakeRegistry(SecureBootRegistryData data) : ISecureBootRegistryReader
    {
        public SecureBootRegistryData Read() => data;
    }

    private sealed class FakeEvents(Func<SecureBootEventData> read) : ISecureBootEventLogReader
    {
        public SecureBootEventData Read() => read();
    }
}
