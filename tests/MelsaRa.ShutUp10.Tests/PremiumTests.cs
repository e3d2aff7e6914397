using System.Reflection;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.Configuration;
using MelsaRa.ShutUp10.Lib.Premium.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Logic.AutoReapply;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using Microsoft.Win32;

namespace MelsaRa.ShutUp10.Tests;

/// <summary>
/// The premium library's non-UI classes as the app uses them: custom profiles, profile
/// deviations, the activity-log reader and the toast rate limits, on the registry stand-in and
/// the engine's file locations in a temporary folder.
/// </summary>
[Collection("Engine")]
public class PremiumTests : IDisposable
{
    // s003 is a machine policy setting, P001 a current-user setting of the catalogue.
    private const string MachineSetting = "S003";
    private const string UserSetting = "P001";

    private readonly EngineTestFolder _temp = new("premium-tests");
    private readonly UserSettingsManager _userSettingsManager;

    public PremiumTests()
    {
        Globals.SettingCollection.Init(true);
        _userSettingsManager = new UserSettingsManager();
        AppConfig.UserSettingsManager = _userSettingsManager;
    }

    public void Dispose()
    {
        AppConfig.UserSettingsManager = new UserSettingsManager();
        _temp.Dispose();
    }

    /// <summary>The first folder of the path that does not exist yet (to be removed afterwards), or null.</summary>
    private static string? FirstMissingFolder(string path)
    {
        string? missing = null;
        for (string? dir = path; dir != null && !Directory.Exists(dir); dir = Path.GetDirectoryName(dir))
            missing = dir;
        return missing;
    }

    private static SettingSet Setting(string id) => Globals.SettingCollection.ResolveById(id)!;

    private static List<SettingCollection.SettingFileEntry> Entries(params (string id, bool enabled)[] values) =>
        values.Select(v => new SettingCollection.SettingFileEntry { ID = v.id, Enabled = v.enabled }).ToList();

    [Fact]
    public void CustomProfile_CreateUpdateExportImportAndApply()
    {
        var manager = new CustomProfileManager(_userSettingsManager);

        var created = manager.CreateProfile("Work", "for the office", Entries((MachineSetting, true), (UserSetting, true)));
        Assert.NotNull(created);
        Assert.Null(manager.CreateProfile("work", "", Entries((MachineSetting, true))));

        Assert.True(manager.UpdateProfile(created.Id, newSettings: Entries((MachineSetting, true))));
        Assert.Equal(1, manager.GetProfile(created.Id).SettingsCount);

        // The saved user settings carry the profile.
        var reloaded = new UserSettingsManager();
        reloaded.Load();
        Assert.Equal("Work", Assert.Single(reloaded.UserSettings.CustomProfiles).Name);

        string file = Path.Combine(_temp.Folder, "work.pcfg");
        Assert.True(manager.ExportProfile(created.Id, file, Globals.SettingCollection));
        var imported = manager.ImportProfile(file);
        Assert.NotNull(imported);
        Assert.NotEqual(created.Id, imported.Id);
        Assert.Equal("Work (1)", imported.Name);

        Assert.False(Setting(MachineSetting).Enabled);
        Assert.Equal(1, manager.ApplyProfile(imported.Id, Globals.SettingCollection));
        Assert.True(Setting(MachineSetting).CurrentEnabledState);
        Assert.False(manager.WouldApplyChangeAnything(imported.Id, Globals.SettingCollection));
    }

    [Fact]
    public void CustomProfile_RestoreStateMode_ClearsSettingsNotInProfile_AddOnlyKeepsThem()
    {
        var manager = new CustomProfileManager(_userSettingsManager);
        Assert.True(Setting(UserSetting).SetEnabled(true));

        var addOnly = manager.CreateProfile("Only machine", "", Entries((MachineSetting, true)), ProfileApplicationMode.ApplyCurrentStateWithoutReset);
        manager.ApplyProfile(addOnly.Id, Globals.SettingCollection);
        Assert.True(Setting(UserSetting).Enabled);

        // "Restore the complete profile state", the create dialog's default, resets what the profile does not list.
        var restore = manager.CreateProfile("Complete", "", Entries((MachineSetting, true)), ProfileApplicationMode.RestoreProfileState);
        manager.ApplyProfile(restore.Id, Globals.SettingCollection);
        Assert.NotEqual(true, Setting(UserSetting).Enabled);
        Assert.True(Setting(MachineSetting).Enabled);
    }

    [Fact]
    public void CustomProfile_ImportRejectsInvalidFile_AndDefaultProfilesStayReadOnly()
    {
        var manager = new CustomProfileManager(_userSettingsManager);
        string file = Path.Combine(_temp.Folder, "broken.pcfg");
        File.WriteAllText(file, "<CustomProfile><Name></Name></CustomProfile>");

        Assert.Null(manager.ImportProfile(file));
        Assert.Empty(manager.Profiles);

        var defaults = manager.GetAllProfilesIncludingDefaults(Globals.SettingCollection);
        Assert.NotEmpty(defaults);
        Assert.False(manager.DeleteProfile(defaults[0].Id));
        Assert.False(manager.UpdateProfile(defaults[0].Id, newName: "Mine"));
    }

    [Fact]
    public void ProfileDeviations_AgainstBaseline_AreRecordedAndPruned()
    {
        var manager = new CustomProfileManager(_userSettingsManager);
        var state = new ActiveProfileState(_userSettingsManager);
        var tracker = new ExternalChangeTracker(_userSettingsManager);

        // Nothing applied yet: the baseline falls back to the recommended default profile.
        Assert.Equal(ActiveProfileState.DefaultTypeRecommendedOnly, state.EffectiveBaselineDefaultType);

        var profile = manager.CreateProfile("Strict", "", Entries((MachineSetting, true)), ProfileApplicationMode.TrueProfile);
        manager.ApplyProfile(profile.Id, Globals.SettingCollection);
        state.SetAppliedProfile(profile.Id, ActiveProfileOrigin.Manual);
        Assert.Equal(profile.Id, state.BaselineProfileId);

        // A true profile expects every setting it does not list to be off.
        var expected = ProfileExpectations.Build(profile, Globals.SettingCollection);
        Assert.Equal(true, expected[MachineSetting]);
        Assert.Equal(false, expected[UserSetting]);
        Assert.True(manager.DoesCurrentStateMatchProfile(profile.Id, Globals.SettingCollection));

        // Changed outside the program.
        Assert.True(Setting(MachineSetting).SetEnabled(false));
        Assert.True(ProfileExpectations.IsDeviation(Setting(MachineSetting), expected[MachineSetting]));
        Assert.True(tracker.RecordOutsideChanges(new[] { MachineSetting, UserSetting }, expected, Globals.SettingCollection));
        var detected = tracker.GetDetectedUtc(MachineSetting);
        Assert.NotNull(detected);
        Assert.Null(tracker.GetDetectedUtc(UserSetting));
        // Seen again: the first observation is kept.
        Assert.False(tracker.RecordOutsideChanges(new[] { MachineSetting }, expected, Globals.SettingCollection));

        // Back on the profile value: the record goes.
        Assert.True(Setting(MachineSetting).SetEnabled(true));
        tracker.Prune(expected, Globals.SettingCollection);
        Assert.Empty(tracker.GetRecordedIds());
    }

    [Fact]
    public void AutoReapply_PutsMonitoredSettingBackToBaseline()
    {
        var manager = new CustomProfileManager(_userSettingsManager);
        Assert.True(Setting(MachineSetting).SetEnabled(true));
        var baseline = new Dictionary<string, bool?> { [MachineSetting] = true, [UserSetting] = false };

        // Windows turns the setting off; the app's monitor pass pushes the state it read.
        Setting(MachineSetting).UpdateCurrentMonitorState(false);

        var reverted = manager.AutoReapply(SettingsScope.AllUsers, null!, baseline);

        Assert.Equal(new[] { MachineSetting }, reverted);
        Assert.True(Setting(MachineSetting).CurrentEnabledState);
        Assert.Empty(manager.AutoReapply(SettingsScope.AllUsers, null!, baseline));

        // Like the service: accepted outside changes and settings it holds back stay, and in the
        // default mode only settings expected on are put back.
        Assert.True(Setting(UserSetting).SetEnabled(true));
        Setting(MachineSetting).UpdateCurrentMonitorState(false);
        Globals.GlobalSettingsManager.GlobalSettings.AcceptExternalChanges = true;
        Assert.Empty(manager.AutoReapply(SettingsScope.AllUsers, null!, baseline));
        Globals.GlobalSettingsManager.GlobalSettings.AcceptExternalChanges = false;
        Globals.GlobalSettingsManager.GlobalSettings.HybridModeSuppressedSettings.Add(MachineSetting + "|S-1-5-21");
        Assert.Empty(manager.AutoReapply(SettingsScope.AllUsers, null!, baseline));
        Globals.GlobalSettingsManager.GlobalSettings.HybridModeSuppressedSettings.Clear();
        Assert.Equal(new[] { MachineSetting }, manager.AutoReapply(SettingsScope.AllUsers, null!, baseline));
        Assert.True(Setting(UserSetting).CurrentEnabledState);
    }

    [Fact]
    public void LogManager_ReadsAndFiltersTheServiceChangeLog()
    {
        // The dialog reads the change log from the fixed folder LogManager names.
        string logFile = (string)typeof(LogManager).GetField("_logFilePath", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(new LogManager())!;
        string logDir = Path.GetDirectoryName(logFile)!;
        string? createdDir = FirstMissingFolder(logDir);
        byte[]? previous = File.Exists(logFile) ? File.ReadAllBytes(logFile) : null;
        var previousConfigure = RegistryChangeLogger.ConfigureLogging;
        try
        {
            Directory.CreateDirectory(logDir);
            File.Delete(logFile);
            // The service configures the change log into the folder the dialog reads.
            RegistryChangeLogger.ConfigureLogging = _ => logFile;
            var started = DateTime.UtcNow.AddSeconds(-1);
            using (var logger = new RegistryChangeLogger { LoggingEnabled = true })
            {
                logger.LogServiceStart();
                logger.LogRegistryChange(MachineSetting, true);
                logger.LogRegistryChange(MachineSetting, true);
                logger.LogRegistryChange(UserSetting, true);
            }

            // A running service may write to the same file; only this test's entries are looked at.
            var logManager = new LogManager();
            var entries = logManager.ReadAllEntries().Where(e => e.Timestamp >= started).ToList();
            Assert.Equal(4, entries.Count);

            var machine = logManager.FilterEntries(entries, LogFilterType.RegistryOnly);
            Assert.Equal(2, machine.Count);
            Assert.All(machine, e => Assert.Equal(MachineSetting, e.SettingId));
            Assert.Equal(UserSetting, Assert.Single(logManager.FilterEntries(entries, LogFilterType.UserOnly)).SettingId);
            Assert.Equal(3, logManager.CollapseRepeatedEntries(entries).Count);
        }
        finally
        {
            RegistryChangeLogger.ConfigureLogging = previousConfigure;
            if (previous != null)
                File.WriteAllBytes(logFile, previous);
            else if (createdDir != null)
                Directory.Delete(createdDir, true);
            else
                File.Delete(logFile);
        }
    }

    [Fact]
    public void Autostart_TurnedOffByTheUser_IsNotRecreatedAtStart()
    {
        Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();
        Assert.True(AutostartManager.ApplyAutostartMode(AutostartMode.User));
        Assert.Equal(AutostartMode.User, AutostartManager.GetCurrentAutostartMode());

        // The settings dialog turns autostart off; the next start verifies the entry.
        Assert.True(AutostartManager.ApplyAutostartMode(AutostartMode.None));
        Assert.True(AutostartManager.EnsureAutostartEnabled());
        Assert.Equal(AutostartMode.None, AutostartManager.GetCurrentAutostartMode());
    }

    [Fact]
    public void ShownToastIds_KeepTheNewestThousand()
    {
        // The reader keeps its list of shown IDs in the per-user data folder (XDG_DATA_HOME here).
        string localData = Directory.CreateDirectory(Path.Combine(_temp.Folder, "local")).FullName;
        string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", localData);
        try
        {
            var ids = Enumerable.Range(0, 1001).Select(_ => Guid.NewGuid()).ToList();
            new AutoReapplyEventReader().MarkEventsAsShown(ids);

            string file = Directory.GetFiles(localData, "*", SearchOption.AllDirectories).Single();
            var saved = File.ReadAllLines(file).Select(Guid.Parse).ToList();
            Assert.Equal(1000, saved.Count);
            Assert.Contains(ids[^1], saved);
            Assert.DoesNotContain(ids[0], saved);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
