/*
 * Tests the user-side engine jobs against a fresh temporary folder: user settings persistence,
 * undo sessions, restoring the first-start state, the pending-enforcement journal, settings files,
 * search matching, update-check throttling, the Insider conflict and the privacy score. Each test
 * gets its own EngineTestFolder, which redirects the registry file, data and user folders and
 * replaces Globals before the constructor reinitialises the setting collection and loads user
 * settings. Undo tests must call Initialize, then BeginSession, wrap changes in BeginOperation
 * scopes and call EndSession before reading entries. Dispose ends any open session before the
 * folder is deleted.
 */
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using Microsoft.Win32;

namespace MelsaRa.ShutUp10.Tests;

/// <summary>
/// The engine's user-side jobs as the app calls them: user settings file, undo of sessions,
/// restore of the initial state, the pending-enforcement journal shared with the service,
/// settings files, search filter, update-check throttle and the Windows Insider conflict. The
/// registry stand-in and all engine files live in a temporary folder.
/// </summary>
[Collection("Engine")]
public class EngineProfileUndoTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so paths and Globals are already
    /// redirected when Init and Load run below.
    /// </summary>
    private readonly EngineTestFolder _temp = new("engine-user-tests");

    /// <summary>
    /// Clears the state-change callback that an earlier test may have left, then loads user
    /// settings from the empty temporary user folder, so every test starts from defaults.
    /// </summary>
    public EngineProfileUndoTests()
    {
        Globals.OnSettingStateChanged = null;
        Globals.SettingCollection.Init(true);
        AppConfig.UserSettingsManager = new UserSettingsManager();
        AppConfig.UserSettingsManager.Load();
    }

    /// <summary>
    /// Ends the undo session before the folder is removed, so a test that fails mid-session does
    /// not leave recording active for the next test.
    /// </summary>
    public void Dispose()
    {
        UndoRecorder.EndSession();
        Globals.OnSettingStateChanged = null;
        _temp.Dispose();
    }

    /// <summary>
    /// Null-forgiving: an unknown ID makes the following call throw a NullReferenceException rather
    /// than fail an assertion.
    /// </summary>
    private static SettingSet Setting(string id) => Globals.SettingCollection.ResolveById(id)!;

    [Fact]
    public void UserSettings_SurviveSaveAndLoad_AndUnreadableFileGivesDefaults()
    {
        var manager = AppConfig.UserSettingsManager;
        manager.UserSettings.ShowID = true;
        manager.UserSettings.CustomProfiles.Add(new CustomProfile
        {
            Name = "Mine",
            ApplicationMode = ProfileApplicationMode.RestoreProfileState,
            Settings = { new Setting { Name = "P001", Value = true }, new Setting { Name = "S003", Value = null } }
        });
        manager.SetAndSaveRecentState(Globals.SettingCollection.GetRegSettings(false));
        manager.Save();
        // This is set after Save, yet the reloaded manager expects it to be true, so this property
        // must persist on its own when it is set.
        manager.DoNotShowNonPolicyRebootHint = true;

        var loaded = new UserSettingsManager();
        loaded.Load();
        Assert.True(loaded.UserSettings.ShowID);
        Assert.True(loaded.DoNotShowNonPolicyRebootHint);
        Assert.True(loaded.HasRecentState);
        // The recent state is a snapshot of every setting, so its count must equal the catalogue
        // size.
        Assert.Equal(Globals.SettingCollection.Count, loaded.GetRecentState()!.Count);
        var profile = Assert.Single(loaded.UserSettings.CustomProfiles);
        // The profile was saved as RestoreProfileState but is expected back as ReplaceAll.
        Assert.Equal(ProfileApplicationMode.ReplaceAll, profile.ApplicationMode);
        // The name lookup must ignore case, because the profile was saved as "Mine".
        Assert.True(loaded.UserSettings.CustomProfiles.NameExists("MINE"));
        // A null value survives the round trip as null rather than false.
        Assert.Equal(new bool?[] { true, null }, profile.Settings.Select(s => s.Value));

        // Truncated XML with a non-boolean value: Load must fall back to defaults (ShowID false,
        // no recent state) rather than throw.
        File.WriteAllText(UserSettingsManager.ActiveConfigFilename, "<UserSettings><ShowID>not a bool");
        loaded.Load();
        Assert.False(loaded.UserSettings.ShowID);
        Assert.False(loaded.HasRecentState);
    }

    [Fact]
    public void UndoLastSession_RestoresTheSessionsChanges_AndDropsTheEntry()
    {
        UndoRecorder.Initialize(AppConfig.UserSettingsManager);
        UndoRecorder.BeginSession();
        Setting("W009").SetEnabled(true); // outside any operation: not recorded
        using (UndoRecorder.BeginOperation(UndoSourceKind.UserToggle))
        {
            Assert.True(Setting("P001").SetEnabled(true));
            // Flush inside the operation must not close it; the batch that follows is still
            // recorded into the same session entry.
            UndoRecorder.Flush();
        }
        using (UndoRecorder.BeginOperation(UndoSourceKind.Batch))
        {
            // The Batch source is expected to be recorded as RecommendedApply, and the UserToggle
            // above as SingleToggle.
            Globals.SettingCollection.SetEnabled(RecommendationType.Recommended, true, null, CancellationToken.None);
        }
        UndoRecorder.EndSession();

        var entry = UndoRecorder.PeekUndoable()!;
        Assert.NotNull(entry.ClosedUtc);
        Assert.Equal(new[] { UndoSourceKind.SingleToggle, UndoSourceKind.RecommendedApply }, entry.Sources);
        int recommended = Globals.SettingCollection.Count(s => s.Recommendation == RecommendationType.Recommended && s.Enabled == true);
        // The entry holds exactly one change per recommended setting now enabled, so the P001
        // toggle is not counted a second time.
        Assert.Equal(recommended, entry.ChangeCount);
        Assert.DoesNotContain(entry.Changes, c => c.SettingId == "W009");

        // The history is kept in a file and read back at the next start.
        UndoRecorder.Initialize(AppConfig.UserSettingsManager);
        entry = UndoRecorder.PeekUndoable()!;
        Assert.Equal(recommended, entry.ChangeCount);

        // P002 is put back by hand before the undo, so its recorded change is already undone and
        // counts as skipped rather than restored.
        Setting("P002").SetEnabled(false); // already set back by someone else: skipped
        var progress = new List<BatchProgressUpdate>();
        var result = UndoRecorder.Undo(entry, Globals.SettingCollection, new SyncProgress(progress), CancellationToken.None);

        // With R recommended changes, one is skipped (P002) and R - 1 are written, while progress
        // still gets one report per change, R in total.
        Assert.Equal(recommended - 1, result.Restored);
        Assert.Equal(1, result.SkippedTotal);
        Assert.Equal(0, result.Failed);
        Assert.Equal(recommended, progress.Count);
        Assert.All(Globals.SettingCollection.Where(s => s.Recommendation == RecommendationType.Recommended), s => Assert.False(s.CurrentEnabledState));
        // W009 was changed outside any operation, so the undo leaves it enabled.
        Assert.True(Setting("W009").CurrentEnabledState);
        // A successful undo removes its entry from the history.
        Assert.Null(UndoRecorder.PeekUndoable());
    }

    [Fact]
    public void UndoThroughOlderSession_UndoesNewerSessionsToo_BackToTheFirstState()
    {
        UndoRecorder.Initialize(AppConfig.UserSettingsManager);
        UndoRecorder.BeginSession();
        using (UndoRecorder.BeginOperation(UndoSourceKind.UserToggle))
            Setting("P001").SetEnabled(true);
        UndoRecorder.EndSession();
        UndoRecorder.BeginSession();
        using (UndoRecorder.BeginOperation(UndoSourceKind.CustomProfile))
        {
            Setting("P001").SetEnabled(false);
            Setting("S003").SetEnabled(true);
        }
        UndoRecorder.EndSession();

        var entries = UndoRecorder.GetUndoableEntries();
        // GetUndoableEntries lists the newest entry first: entries[0] is the profile session and
        // entries[1] the earlier toggle session.
        Assert.Equal(2, entries.Count);
        Assert.Equal(UndoSourceKind.ProfileApply, entries[0].Sources.Single());
        Assert.Equal(2, entries[0].ChangeCount);

        // Undoing through the older entry also undoes every newer one: 1 + 2 = 3 changes, restored
        // or skipped.
        var result = UndoRecorder.UndoThrough(entries[1], Globals.SettingCollection);

        Assert.Equal(3, result.Restored + result.SkippedTotal);
        // P001 must end at its state before the first session (false), not at the true it held
        // between the two sessions.
        Assert.False(Setting("P001").CurrentEnabledState);
        Assert.False(Setting("S003").CurrentEnabledState);
        Assert.Empty(UndoRecorder.GetUndoableEntries());
    }

    [Fact]
    public void UndoThroughTheService_WhenServiceIsDown_KeepsTheEntryAndReportsIt()
    {
        UndoRecorder.Initialize(AppConfig.UserSettingsManager);
        UndoRecorder.BeginSession();
        using (UndoRecorder.BeginOperation(UndoSourceKind.UserToggle))
            Setting("P001").SetEnabled(true);
        UndoRecorder.EndSession();

        // A null result from the service delegate means the service could not be reached, as
        // distinct from false, which means a refusal.
        Globals.AlternativeApplyActionToRegistry = (_, _, _) => null;
        var entry = UndoRecorder.PeekUndoable()!;
        var result = UndoRecorder.Undo(entry, Globals.SettingCollection, null, CancellationToken.None);

        Assert.True(result.ServiceUnavailable);
        Assert.Equal(1, result.Failed);
        Assert.Equal(0, result.Restored);
        // A failed undo keeps the very same entry, so it can be retried once the service is back.
        Assert.Same(entry, UndoRecorder.PeekUndoable());
        Assert.True(Setting("P001").CurrentEnabledState);
    }

    [Fact]
    public void RestoreInitialState_FromTheSavedUserSettings_BringsBackTheFirstStartStates()
    {
        Setting("S003").SetEnabled(true);
        Setting("P001").SetEnabled(true);
        // No initial state is stored until SetAndSaveInitialState runs.
        Assert.False(AppConfig.UserSettingsManager.HasInitialState);
        AppConfig.UserSettingsManager.SetAndSaveInitialState(Globals.SettingCollection.GetRegSettings(false));
        // Captured right after the save, so it holds exactly the states that the restore must
        // bring back.
        var firstStart = Globals.SettingCollection.ToDictionary(s => s.ID, s => s.CurrentEnabledState);

        Globals.SettingCollection.SetEnabled(RecommendationType.All, true, null, CancellationToken.None);
        // S003 is changed again after the batch so that it differs from both the first-start state
        // and the batch result.
        Setting("S003").SetEnabled(false);

        // Read back as at a later start.
        var reloaded = new UserSettingsManager();
        reloaded.Load();
        Assert.True(reloaded.HasInitialState);
        var initialState = reloaded.UserSettings.CurrentInitialState!;
        Assert.Equal(Globals.SettingCollection.Count, initialState.Count);
        Assert.NotNull(initialState.TimeStamp);
        // The restored dictionary is looked up with a lower-case key, so its keys must ignore
        // case.
        Assert.True(initialState.GetStatesAsDictionary["s003"]);

        // RestoreState returns the number of settings it actually changed, which is positive
        // because the batch and the S003 change drifted from the saved state.
        int applied = Globals.SettingCollection.RestoreState(initialState.GetStatesAsDictionary, null, CancellationToken.None);

        Assert.True(applied > 0);
        Assert.All(Globals.SettingCollection, s => Assert.Equal(firstStart[s.ID], s.CurrentEnabledState));
    }

    [Fact]
    public void PendingJournal_WrittenByTheAppInDirectMode_IsReadAndRemovedByTheService()
    {
        // Until Enable is called nothing is journaled; with no changes yet, TryRead finds no
        // journal and returns false.
        PendingEnforcementJournal.Enable();
        Assert.False(PendingEnforcementJournal.TryRead(out _, out _));

        // P001 is written twice and S003 once, so the journal keeps one entry per setting holding
        // the last value: two entries, P001 false.
        Setting("P001").SetEnabled(true);
        Setting("S003").SetEnabled(true);
        Setting("P001").SetEnabled(false);
        // Writes that go through the service delegate are applied by the service itself and are
        // left out of the journal.
        Globals.AlternativeApplyActionToRegistry = (_, _, _) => true; // through the service: not journaled
        Setting("P005").SetEnabled(true);
        Globals.AlternativeApplyActionToRegistry = null;

        // Service side
        Assert.True(PendingEnforcementJournal.TryRead(out var pending, out long stamp));
        Assert.Equal(2, pending.Count);
        // Both lower- and upper-case keys must resolve, so the journal's keys ignore case.
        Assert.False(pending["p001"]);
        Assert.True(pending["S003"]);
        Assert.Equal(pending, PendingEnforcementJournal.ReadPendingChanges());

        // Written between the service's read and its removal: kept for the next merge.
        Setting("W009").SetEnabled(true);
        // RemoveMerged removes only the entries up to the stamp returned by TryRead; the W009
        // entry written afterwards is kept for the next read.
        PendingEnforcementJournal.RemoveMerged(stamp);

        Assert.True(PendingEnforcementJournal.TryRead(out pending, out _));
        Assert.Equal("W009", Assert.Single(pending).Key);

        // A reset means "no longer enforced", as the service takes a reset.
        Assert.True(Setting("W009").ResetToFactory());
        Assert.True(Setting("S003").ResetToFactory());
        Assert.True(PendingEnforcementJournal.TryRead(out pending, out _));
        Assert.Equal(2, pending.Count);
        // A reset is journaled as null, which tells the reader that the setting is no longer
        // enforced.
        Assert.Null(pending["W009"]);
        Assert.Null(pending["S003"]);
    }

    [Fact]
    public void SettingsFile_ExportAndImport_RoundTrip()
    {
        Setting("P001").SetEnabled(true);
        Setting("S003").SetEnabled(true);
        string file = Path.Combine(_temp.Folder, "export.cfg");
        var exported = Globals.SettingCollection.GetRegSettings();

        // The header becomes "# " comment lines, the callback adds a comment above P001, and each
        // entry is written as the ID, a tab and "+" for enabled.
        Assert.True(SettingFile.Save(exported, file, "Exported settings\nsecond line", id => id == "P001" ? "Advertising ID" : null));
        // A line that is not an entry and an entry with an unknown marker must both be ignored
        // when the file is loaded.
        File.AppendAllText(file, "\nnot an entry line\nX999 ?\n");

        string text = File.ReadAllText(file);
        Assert.StartsWith("# Exported settings" + Environment.NewLine + "# second line", text);
        Assert.Contains("# Advertising ID" + Environment.NewLine + "P001\t+", text);

        var imported = SettingFile.Load(file)!;
        // Entries with no value are not written, so only those with a value come back, in the same
        // order.
        Assert.Equal(exported.Where(e => e.Enabled.HasValue).Select(e => (e.ID, e.Enabled)), imported.Select(e => (e.ID, e.Enabled)));

        // Save reports failure with false when the target folder does not exist, and Load returns
        // null for a missing file; neither throws.
        Assert.False(SettingFile.Save(exported, Path.Combine(_temp.Folder, "missing-folder", "x.cfg"), "h", _ => null));
        Assert.Null(SettingFile.Load(Path.Combine(_temp.Folder, "missing.cfg")));
    }

    [Fact]
    public void FilterMatcher_MatchesTextIgnoringCaseAndHighlightMarkup_AndIdOnlyExactly()
    {
        // The texts other than the name are fixed: "transmission" and "priv" below must match
        // them, while only the fixed ID "P001" counts as an ID match.
        static SettingFilterData Data(string name) => new(name, "Stops the transmission", true, RecommendationType.Recommended,
            false, false, true, false, "P001", "Privacy", "Priv", "Privacy");

        // The markup is removed before matching, so "apps" matches the name read as "Allow apps
        // access", and the search text itself is returned for highlighting.
        var byName = FilterMatcher.Match("apps", Data("Allow <hl>app</hl>s access"));
        Assert.True(byName.IsMatch);
        Assert.False(byName.MatchedOnId);
        Assert.Equal("apps", byName.HighlightText);

        Assert.True(FilterMatcher.Match("TRANSMISSION", Data("x")).IsMatch);
        Assert.True(FilterMatcher.Match("priv", Data("x")).IsMatch);

        var byId = FilterMatcher.Match("p001", Data("x"));
        Assert.True(byId.IsMatch);
        Assert.True(byId.MatchedOnId);
        // An ID match highlights nothing, so HighlightText is empty.
        Assert.Equal(string.Empty, byId.HighlightText);

        // IDs match only as a whole, so "p00" does not match, and markup tags are not searchable
        // text, so "hl" does not match either.
        Assert.False(FilterMatcher.Match("p00", Data("x")).IsMatch);
        Assert.False(FilterMatcher.Match("hl", Data("Allow <hl>app</hl>s")).IsMatch);
    }

    [Fact]
    public void UpdateCheckThrottle_CountsTheLaterCheck_AndIgnoresFutureTimes()
    {
        // A fixed UTC instant keeps the results independent of the real clock.
        var now = new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);
        var interval = TimeSpan.FromMinutes(30);

        Assert.False(UpdateCheckThrottle.IsThrottled(null, null, now, interval));
        // The later of the two times counts: ten minutes ago is within 30 minutes, so the check is
        // throttled even though the other time is five hours old.
        Assert.True(UpdateCheckThrottle.IsThrottled(now.AddHours(-5), now.AddMinutes(-10), now, interval));
        Assert.True(UpdateCheckThrottle.IsThrottled(now.AddMinutes(-10), null, now, interval));
        // The later time is 31 minutes ago, just past the 30-minute interval, so the check is not
        // throttled.
        Assert.False(UpdateCheckThrottle.IsThrottled(now.AddMinutes(-31), now.AddHours(-2), now, interval));
        // A last check dated in the future is ignored, so it does not block checks.
        Assert.False(UpdateCheckThrottle.IsThrottled(now.AddDays(1), null, now, interval));
        Assert.Equal(now.AddMinutes(-10), UpdateCheckThrottle.LastCheckUtc(now.AddHours(-5), now.AddMinutes(-10)));
    }

    [Fact]
    public void WindowsInsider_EnrolledSystem_WithTelemetryPolicyApplied_IsBlockedUntilReset()
    {
        Assert.False(WindowsInsiderDetector.IsParticipating());
        // A BranchName value under this key is enough for IsParticipating to report enrolment.
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\WindowsSelfHost\Applicability"))
            key.SetValue("BranchName", "Dev", RegistryValueKind.String);
        Assert.True(WindowsInsiderDetector.IsParticipating());

        Globals.SettingCollection.SetEnabled(RecommendationType.All, true, null, CancellationToken.None);
        var conflicting = WindowsInsiderConflicts.GetEnabledConflictingSettings(Globals.SettingCollection);

        Assert.True(WindowsInsiderConflicts.IsBlocked(Globals.SettingCollection));
        Assert.Contains(conflicting, s => s.ID == "P019");
        // P019 is expected among the conflicting settings and P001 is not.
        Assert.DoesNotContain(conflicting, s => s.ID == "P001");
        Assert.False(WindowsInsiderConflicts.AnyRelaxed(Globals.SettingCollection));

        // Resetting the conflicting settings to factory lifts the block, and AnyRelaxed then
        // reports that a conflicting setting is no longer applied.
        Assert.All(conflicting, s => Assert.True(s.ResetToFactory()));
        Assert.False(WindowsInsiderConflicts.IsBlocked(Globals.SettingCollection));
        Assert.True(WindowsInsiderConflicts.AnyRelaxed(Globals.SettingCollection));
    }

    [Fact]
    public void PrivacyScore_CountsRecommendedShare_AndImpactOfRiskierSettings()
    {
        var collection = Globals.SettingCollection;
        // With no setting enabled the score is 0; with every recommended setting enabled it is 100
        // and the impact is None.
        Assert.Equal(0, PrivacyScoreCalculator.Calculate(collection).Score);

        collection.SetEnabled(RecommendationType.Recommended, true, null, CancellationToken.None);
        var result = PrivacyScoreCalculator.Calculate(collection);
        Assert.Equal(100, result.Score);
        Assert.Equal(SystemImpactLevel.None, result.ImpactLevel);

        Setting("S009").SetEnabled(true);
        // S009 raises the impact to Limited and W009 raises it to High, so each is counted once in
        // EnabledLimited and EnabledCritical.
        Assert.Equal(SystemImpactLevel.Limited, PrivacyScoreCalculator.Calculate(collection).ImpactLevel);
        Setting("W009").SetEnabled(true);
        result = PrivacyScoreCalculator.Calculate(collection);
        Assert.Equal(SystemImpactLevel.High, result.ImpactLevel);
        Assert.Equal(1, result.EnabledCritical);
        Assert.Equal(1, result.EnabledLimited);
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which calls its handler through the captured context or the thread
    /// pool, reports are added to the list before Report returns, so counts can be checked right
    /// after the call.
    /// </summary>
    private sealed class SyncProgress : IProgress<BatchProgressUpdate>
    {
        private readonly List<BatchProgressUpdate> _reports;

        public SyncProgress(List<BatchProgressUpdate> reports) => _reports = reports;

        public void Report(BatchProgressUpdate value) => _reports.Add(value);
    }
}
