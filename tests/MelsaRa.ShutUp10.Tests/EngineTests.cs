/*
 * Tests the engine against a registry file in a temporary folder: single settings written to and
 * read back from machine and user hives, batch apply and reset by recommendation level,
 * service-routed writes, buffered edits, drift checks and the global settings file. The trackers
 * that record tampering reverts, blocked writes and GPO reverts are tested on plain lists, and
 * Secure Boot status is built from registry values. EngineTestFolder gives each test its own
 * folder and fresh Globals, and the constructor then initialises the setting collection, so
 * registry writes stay inside that folder. Tests run in the "Engine" collection because all of
 * them share the static Globals.
 */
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
    /// <summary>
    /// The machine policy key that S003 writes its DisablePasswordReveal value to.
    /// </summary>
    private const string PolicyCredUI = @"SOFTWARE\Policies\Microsoft\Windows\CredUI";
    /// <summary>
    /// P001 writes its Enabled value here, under the current user's hive or under the hive of a
    /// pinned SID.
    /// </summary>
    private const string AdvertisingInfo = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
    /// <summary>
    /// A user SID used to pin the user hive in the tests below.
    /// </summary>
    private const string UserSid = "S-1-5-21-1000-2000-3000-1001";

    private readonly EngineTestFolder _temp = new("engine-tests");

    public EngineTests()
    {
        // Init runs after the field initializer has reset Globals and redirected the registry, so
        // it sees an empty registry.
        Globals.SettingCollection.Init(true);
    }

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Returns null when either the key or the value is missing, so an assertion of null covers a
    /// removed value and a never-created key alike.
    /// </summary>
    private static object? ReadValue(RegistryKey hive, string key, string name)
    {
        using var regKey = hive.OpenSubKey(key);
        return regKey?.GetValue(name);
    }

    [Fact]
    public void ToggleMachinePolicySetting_WritesRegistryAndReadsBack()
    {
        // ID lookup ignores case and returns the setting with its catalogue ID.
        var setting = Globals.SettingCollection.ResolveById("s003")!;
        Assert.Equal("S003", setting.ID);
        Assert.True(setting.IsPolicy);
        Assert.False(setting.Enabled);

        // Enabling writes the DWORD 1 that the read-back expects; disabling this policy setting
        // removes the value instead of writing 0.
        Assert.True(setting.SetEnabled(true));
        Assert.Equal(1, ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));
        Assert.True(setting.Enabled);
        Assert.True(setting.CurrentEnabledState);

        Assert.True(setting.SetEnabled(false));
        Assert.Null(ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));
        Assert.False(setting.CurrentEnabledState);
    }

    [Fact]
    public void UserSetting_WithPinnedSid_GoesToThatUsersHive_UnloadedHiveIsRefused()
    {
        // Creating the SID key under HKU makes that user's hive count as loaded.
        Registry.Users.CreateSubKey(UserSid).Dispose();
        Globals.GetCurrentUserSID = () => UserSid;
        var setting = Globals.SettingCollection.ResolveById("P001")!;
        Assert.True(setting.IsForCurrentUser);

        Assert.True(setting.SetEnabled(true));

        // With a pinned SID, the write goes to HKU\<SID> and HKCU stays untouched.
        Assert.Equal(0, ReadValue(Registry.Users, UserSid + "\\" + AdvertisingInfo, "Enabled"));
        Assert.Null(ReadValue(Registry.CurrentUser, AdvertisingInfo, "Enabled"));
        Assert.True(setting.CurrentEnabledState);
        Globals.GetCurrentUserSID = null;
        // Once the SID is cleared, the state is read from HKCU, where nothing was written, so it
        // reads as off.
        Assert.False(setting.CurrentEnabledState);

        // A user who logged off: the hive is not loaded, so the write is refused.
        Globals.GetCurrentUserSID = () => "S-1-5-21-1000-2000-3000-1002";
        // Clears the failure kind left by earlier writes, so the assertion below sees only this
        // refusal.
        OORegistry.ClearLastWriteFailure();
        Assert.False(Globals.SettingCollection.ResolveById("P005")!.SetEnabled(true));
        Assert.Equal(RegistryWriteFailureKind.UserHiveUnavailable, OORegistry.LastWriteFailureKind);
    }

    [Fact]
    public void BatchApply_ByRecommendation_EnablesOnlyThatLevel()
    {
        var collection = Globals.SettingCollection;
        var reports = new List<BatchProgressUpdate>();
        var progress = new SynchronousProgress(reports.Add);
        // Only active recommended settings are expected to change, one progress report each, with
        // Total equal to the count in the last report.
        int expected = collection.Count(s => s.Recommendation == RecommendationType.Recommended && s.IsSettingActive);

        int changed = collection.SetEnabled(RecommendationType.Recommended, true, progress, CancellationToken.None);

        Assert.Equal(expected, changed);
        Assert.Equal(0, Globals.LastBatchRefusedCount);
        Assert.Equal(expected, reports.Count);
        Assert.Equal(expected, reports[^1].Total);
        Assert.True(collection.AreAllSettingsApplied(RecommendationType.Recommended));
        Assert.All(collection.Where(s => s.Recommendation != RecommendationType.Recommended), s => Assert.False(s.Enabled));
        // RecommendedAndLimited also enables the Limited level, which AreAllSettingsApplied then
        // confirms.
        Assert.True(collection.SetEnabled(RecommendationType.RecommendedAndLimited, true) > 0);
        Assert.True(collection.AreAllSettingsApplied(RecommendationType.Limited));
        // A second apply at a level already applied changes nothing and returns 0.
        Assert.Equal(0, collection.SetEnabled(RecommendationType.Recommended, true));
    }

    [Fact]
    public void BatchApply_ThroughService_CountsRefusalsAndMissingService()
    {
        var calls = new List<(string action, string id, bool? value)>();
        Globals.AlternativeApplyActionToRegistry = (action, id, value) =>
        {
            calls.Add((action, id, value));
            // The delegate returns false for P001 (a refusal), null for P005 (service unreachable)
            // and true otherwise, so the two failures give a refused count of 2.
            return id == "P001" ? false : id == "P005" ? null : true;
        };

        Globals.SettingCollection.SetEnabled(RecommendationType.Recommended, true, null, CancellationToken.None);

        Assert.Equal(2, Globals.LastBatchRefusedCount);
        Assert.All(calls, c => Assert.Equal(("SetEnabled", true), (c.action, c.value)));
        // A single write that gets null from the delegate returns false and sets
        // LastApplyWasServiceUnavailable.
        Assert.False(Globals.SettingCollection.ResolveById("P005")!.SetEnabled(true));
        Assert.True(Globals.LastApplyWasServiceUnavailable);
    }

    [Fact]
    public void ResetToFactory_RestoresDefaultsOrRemovesValues()
    {
        var collection = Globals.SettingCollection;
        collection.SetEnabled(RecommendationType.All, true);
        // Enabling P001 writes 0 to the AdvertisingInfo Enabled value.
        Assert.Equal(0, ReadValue(Registry.CurrentUser, AdvertisingInfo, "Enabled"));

        // The reset writes back the factory value 1 rather than removing the value.
        Assert.True(collection.ResolveById("P001")!.ResetToFactory());
        Assert.Equal(1, ReadValue(Registry.CurrentUser, AdvertisingInfo, "Enabled"));

        collection.ResetToFactory(RecommendationType.All, null, CancellationToken.None);
        Assert.Equal(0, Globals.LastBatchRefusedCount);
        // The batch reset removes the S003 policy value, writes "Allow" back to the webcam consent
        // value and leaves every active setting disabled.
        Assert.Null(ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));
        Assert.Equal("Allow", ReadValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam", "Value"));
        Assert.All(collection.Where(s => s.IsSettingActive), s => Assert.False(s.Enabled));
        // The reset touched settings outside the policy keys, so a reboot hint for them is
        // flagged.
        Assert.True(collection.HasNonPolicyRebootRequired);
    }

    [Fact]
    public void CleanupResidualPolicySubKeys_RemovesOnlyEmptyPolicyKeys()
    {
        var collection = Globals.SettingCollection;
        collection.ResolveById("S012")!.SetEnabled(true);
        collection.ResolveById("S014")!.SetEnabled(true);
        collection.ResolveById("S003")!.SetEnabled(true);
        // Disabling S012 and S014 removes their values but can leave empty keys behind.
        collection.ResolveById("S012")!.SetEnabled(false);
        collection.ResolveById("S014")!.SetEnabled(false);

        // The test expects the AppCompat key, left empty, to be removed, while CredUI still holds
        // S003's value and the common parent key must stay.
        Assert.True(collection.CleanupResidualPolicySubKeys(RecommendationType.All));

        Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\AppCompat"));
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(PolicyCredUI));
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft"));
    }

    [Fact]
    public void EditMode_BuffersChangesUntilApplied()
    {
        var collection = Globals.SettingCollection;
        // In deferred mode, BufferChange only records the change; nothing reaches the registry
        // until ApplyBufferedChanges runs.
        collection.IsDeferredMode = true;
        collection.BufferChange("S003", true);
        collection.BufferChange("P001", true);
        // P001 is already off, so buffering false cancels the pending true and only S003 stays
        // buffered.
        collection.BufferChange("P001", false);

        Assert.Equal(1, collection.DeferredChangesCount);
        Assert.True(collection.GetBufferedValue("S003"));
        Assert.Null(ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));

        collection.ApplyBufferedChanges();

        Assert.Equal(0, collection.DeferredChangesCount);
        Assert.Equal(1, ReadValue(Registry.LocalMachine, PolicyCredUI, "DisablePasswordReveal"));
        collection.BufferChange("S012", true);
        // ClearBufferedChanges returns the IDs it discarded and writes none of them.
        Assert.Equal(new List<string> { "S012" }, collection.ClearBufferedChanges());
        Assert.False(collection.ResolveById("S012")!.CurrentEnabledState);
    }

    [Fact]
    public void SnapshotDiff_MarksSettingsChangedSinceLastStart()
    {
        var collection = Globals.SettingCollection;
        var snapshot = collection.GetRegSettings(false);
        collection.ResolveById("S003")!.SetEnabled(true);

        // DiffRegSettings returns the number of settings that differ from the snapshot and marks
        // each as changed since the last start.
        Assert.Equal(1, collection.DiffRegSettings(snapshot));
        Assert.True(collection.ResolveById("S003")!.ChangedComparedToLastStart);

        var baseline = snapshot.ToDictionary(e => e.ID!, e => e.Enabled);
        // FixDriftedSettings writes the baseline value back, returns the count fixed and clears
        // the changed mark.
        Assert.Equal(1, collection.FixDriftedSettings(baseline));
        Assert.False(collection.ResolveById("S003")!.CurrentEnabledState);
        Assert.False(collection.ResolveById("S003")!.ChangedComparedToLastStart);
    }

    [Fact]
    public void GlobalSettings_SurviveSaveAndLoad_FailedSaveAndObsoleteValues()
    {
        var manager = Globals.GlobalSettingsManager;
        // With no file present, Load reports NotFound.
        Assert.Equal(GlobalSettingsManager.LoadResult.NotFound, manager.Load());
        manager.GlobalSettings.ProfileEnforcementMode = EnforcementMode.All;
        manager.GlobalSettings.EnforcedSettings.Add(new EnforcedSettingEntry { ID = "S003", Value = true });
        Assert.True(manager.Save());
        var reloaded = new GlobalSettingsManager();
        Assert.Equal(GlobalSettingsManager.LoadResult.Success, reloaded.Load());
        // The saved value All is expected back as Full after the reload.
        Assert.Equal(EnforcementMode.Full, reloaded.GlobalSettings.ProfileEnforcementMode);
        Assert.Equal(("S003", true), (reloaded.GlobalSettings.EnforcedSettings[0].ID, reloaded.GlobalSettings.EnforcedSettings[0].Value));

        // A file named "blocker" takes the place of the data folder, so creating the folder fails;
        // Save must return false and record LastSaveError.
        File.WriteAllText(Path.Combine(_temp.Folder, "blocker"), string.Empty);
        SharedConfig.CommonDataPath = Path.Combine(_temp.Folder, "blocker");
        manager = new GlobalSettingsManager();
        Assert.False(manager.Save());
        Assert.NotNull(manager.LastSaveError);

        SharedConfig.CommonDataPath = Path.Combine(_temp.Folder, "data");
        // The raw value 3 and a null list must still load; MigrateObsoleteValues then maps 3 to
        // OnlyEnabled and replaces the null list with an empty one.
        File.WriteAllText(GlobalSettingsManager.GlobalSettingsFilePath, "{ \"ProfileEnforcementMode\": 3, \"EnforcedSettings\": null }");
        Assert.Equal(GlobalSettingsManager.LoadResult.Success, manager.Load());
        Assert.True(manager.GlobalSettings.MigrateObsoleteValues());
        Assert.Equal(EnforcementMode.OnlyEnabled, manager.GlobalSettings.ProfileEnforcementMode);
        Assert.Empty(manager.GlobalSettings.EnforcedSettings);
        // A second migration finds nothing left to change and returns false.
        Assert.False(manager.GlobalSettings.MigrateObsoleteValues());

        File.WriteAllText(GlobalSettingsManager.GlobalSettingsFilePath, "{ not json");
        // Invalid JSON gives LoadResult.Error and leaves defaults, with enforcement off.
        Assert.Equal(GlobalSettingsManager.LoadResult.Error, manager.Load());
        Assert.False(manager.GlobalSettings.ProfileEnforcementEnabled);
    }

    [Fact]
    public void TamperBackoff_WaitsLongerAfterEachRevertThenAbandons()
    {
        var tracker = Globals.TamperProtectionBackoff;
        var entries = new List<TamperProtectedSettingEntry>();
        // A fixed UTC instant makes the waits exact: the first revert is due again after 15
        // minutes, so the setting is not yet due at 14 minutes but is due at 15.
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        Assert.Equal(TamperRevertOutcome.BackedOff, tracker.RecordRevert(entries, "S010", "reverted", "22631.1", now));
        // A second detection with no retry in between, even with the ID in different case, is the
        // same revert and is not counted again.
        Assert.Equal(TamperRevertOutcome.AlreadyRecorded, tracker.RecordRevert(entries, "s010", "reverted", "22631.1", now.AddMinutes(10)));
        Assert.Empty(TamperProtectionBackoffTracker.GetDueSettingIds(entries, "22631.1", now.AddMinutes(14)));
        Assert.Equal(new[] { "S010" }, TamperProtectionBackoffTracker.GetDueSettingIds(entries, "22631.1", now.AddMinutes(15)));
        // Entries are scoped to the OS build, so nothing is due under a different build.
        Assert.Empty(TamperProtectionBackoffTracker.GetDueSettingIds(entries, "26100.1", now.AddMinutes(15)));

        // Recording the retry moves the next attempt forward, so the setting is not due again one
        // minute later.
        Assert.True(tracker.RecordAttempt(entries, "S010", "22631.1", now.AddMinutes(15)));
        Assert.Empty(TamperProtectionBackoffTracker.GetDueSettingIds(entries, "22631.1", now.AddMinutes(16)));

        var outcome = TamperRevertOutcome.BackedOff;
        var wait = TimeSpan.FromMinutes(15);
        // Each revert after a retry must wait longer than the one before, until the tracker
        // returns Abandoned; the cap of 20 keeps the loop finite should it never do so.
        for (int i = 1; outcome == TamperRevertOutcome.BackedOff && i < 20; i++)
        {
            outcome = tracker.RecordRevert(entries, "S010", "reverted", "22631.1", now.AddDays(i));
            if (outcome == TamperRevertOutcome.BackedOff)
            {
                Assert.True(entries[0].NextAttemptUtc - now.AddDays(i) > wait);
                wait = entries[0].NextAttemptUtc - now.AddDays(i);
                // Without a retry since, a later detection is the same revert.
                Assert.Equal(TamperRevertOutcome.AlreadyRecorded, tracker.RecordRevert(entries, "S010", "reverted", "22631.1", now.AddDays(i).AddHours(1)));
                tracker.RecordAttempt(entries, "S010", "22631.1", now.AddDays(i).AddHours(2));
            }
        }
        Assert.Equal(TamperRevertOutcome.Abandoned, outcome);
        Assert.True(TamperProtectionBackoffTracker.FindEntry(entries, "S010", "22631.1")!.Abandoned);
        // An abandoned entry is never due again, even a year later.
        Assert.Empty(TamperProtectionBackoffTracker.GetDueSettingIds(entries, "22631.1", now.AddYears(1)));
        // Entries from builds other than the current one are removed; here that is the single
        // 22631.1 entry.
        Assert.Equal(1, tracker.DropEntriesFromOtherBuilds(entries, "26100.1"));
    }

    [Fact]
    public void BlockedSettings_RecordOncePerBuildAndClearOnSuccess()
    {
        var tracker = Globals.BlockedSettingsTracker;
        var entries = new List<BlockedSettingEntry>();

        // An InvalidSetting failure is not recorded as blocked, so MarkRefused returns false;
        // AccessDenied is recorded and returns true.
        Assert.False(tracker.MarkRefused(entries, "S003", RegistryWriteFailureKind.InvalidSetting, "bad", "22631.1", DateTime.UtcNow));
        Assert.True(tracker.MarkRefused(entries, "S003", RegistryWriteFailureKind.AccessDenied, "denied", "22631.1", DateTime.UtcNow));
        // The same ID in different case on the same build is a duplicate and is not recorded
        // again.
        Assert.False(tracker.MarkRefused(entries, "s003", RegistryWriteFailureKind.AccessDenied, "denied", "22631.1", DateTime.UtcNow));
        Assert.True(tracker.IsBlocked(entries, "S003", "22631.1"));
        Assert.False(tracker.IsBlocked(entries, "S003", "26100.1"));
        Assert.Equal("denied", BlockedSettingsTracker.FindEntry(entries, "S003", "22631.1")!.Detail);

        // A UserHiveUnavailable failure is not recorded, and an entry of that kind added directly
        // is removed by DropUserHiveTeardownEntries.
        Assert.False(tracker.MarkRefused(entries, "P005", RegistryWriteFailureKind.UserHiveUnavailable, "logged off", "22631.1", DateTime.UtcNow));
        entries.Add(new BlockedSettingEntry { ID = "P005", OSBuild = "22631.1", Kind = RegistryWriteFailureKind.UserHiveUnavailable });
        Assert.Equal(1, tracker.DropUserHiveTeardownEntries(entries));

        // A later successful write removes the block for the setting.
        Assert.True(tracker.ClearOnSuccess(entries, "S003"));
        Assert.False(tracker.IsBlocked(entries, "S003", "22631.1"));
    }

    [Fact]
    public void GpoOscillation_SuppressesAfterRepeatedRevertsPerUser()
    {
        var detector = new GpoOscillationDetector();
        // One revert alone does not suppress; the loop counts further reverts until suppression
        // starts, which must happen within 20.
        Assert.False(detector.RecordRevertAndCheckSuppressed("S003", null));
        int reverts = 1;
        while (!detector.RecordRevertAndCheckSuppressed("S003", null) && reverts < 20)
            reverts++;
        Assert.InRange(reverts, 1, 19);
        Assert.True(detector.IsSuppressed("S003"));
        // Suppression is kept per user: the suppression recorded with no user does not apply to
        // the SID.
        Assert.False(detector.IsSuppressed("S003", UserSid));

        var restored = new GpoOscillationDetector();
        // A new detector restores suppression from the saved ID list, and ClearSuppression lifts
        // it again.
        restored.RestoreSuppressedSettings(detector.GetSuppressedSettingIds());
        Assert.True(restored.IsSuppressed("S003"));
        restored.ClearSuppression("S003", null);
        Assert.False(restored.IsSuppressed("S003"));
    }

    [Fact]
    public void SecureBootStatus_CombinesStateAndServicingValues_WithoutAnEventLog()
    {
        const string SecureBoot = @"SYSTEM\CurrentControlSet\Control\SecureBoot";
        // A new provider is built for each call, so each status reflects the registry values
        // written just before it.
        SecureBootStatus Status() => new SecureBootStatusProvider(new WindowsSecureBootChecker(),
            new WindowsSecureBootRegistryReader(), new WindowsSecureBootEventLogReader()).GetStatus();
        void Set(string key, string name, object value)
        {
            using var regKey = Registry.LocalMachine.CreateSubKey(SecureBoot + key);
            // Integers are stored as DWORD values and everything else as strings, matching the
            // value types the readers are expected to read.
            regKey.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }

        var unknown = Status();
        // With no Secure Boot values the status is Unknown, and the event-log reader reports an
        // error instead of throwing.
        Assert.Equal(SecureBootCertificateStatus.Unknown, unknown.Status);
        Assert.NotNull(unknown.EventLogError);

        Set(@"\State", "UEFISecureBootEnabled", 1);
        Set(@"\Servicing", "UEFICA2023Status", "NotStarted");
        Assert.Equal(SecureBootCertificateStatus.UpdateRequired, Status().Status);
        Set(@"\Servicing", "UEFICA2023Status", "InProgress");
        Set(@"\Servicing", "UEFICA2023Error", 2);
        // An error value next to InProgress turns the status into UpdatePendingWithError.
        Assert.Equal(SecureBootCertificateStatus.UpdatePendingWithError, Status().Status);
        Set(@"\Servicing", "UEFICA2023Status", "Updated");
        var updated = Status();
        Assert.Equal(SecureBootCertificateStatus.Updated, updated.Status);
        // After Updated, the status no longer shows the error, yet UpdateError still reports the
        // stored 2.
        Assert.Equal(2, updated.UpdateError);
        Assert.Contains("\"Status\"", JsonSerializer.Serialize(updated));

        Set(@"\State", "UEFISecureBootEnabled", 0);
        // With Secure Boot disabled the status is SecureBootDisabled even though the servicing
        // values still say Updated.
        Assert.Equal(SecureBootCertificateStatus.SecureBootDisabled, Status().Status);
    }

    /// <summary>
    /// Passes each report straight to the action, on the calling thread, so report counts can be
    /// checked as soon as the batch returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<BatchProgressUpdate> report) : IProgress<BatchProgressUpdate>
    {
        public void Report(BatchProgressUpdate value) => report(value);
    }
}
