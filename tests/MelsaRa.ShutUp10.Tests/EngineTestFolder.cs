using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;

namespace MelsaRa.ShutUp10.Tests;

/// <summary>
/// A temporary folder holding the registry stand-in file and the engine's data and user-settings
/// folders, with fresh engine globals; Dispose puts the locations back and removes the folder.
/// </summary>
internal sealed class EngineTestFolder : IDisposable
{
    private readonly string? _previousRegistryFile;
    private readonly string _previousDataPath;
    private readonly string _previousUserFolder;

    public EngineTestFolder(string prefix)
    {
        Folder = Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        _previousRegistryFile = Environment.GetEnvironmentVariable("REGISTRY_STANDIN_FILE");
        Environment.SetEnvironmentVariable("REGISTRY_STANDIN_FILE", Path.Combine(Folder, "registry.json"));
        _previousDataPath = SharedConfig.CommonDataPath;
        SharedConfig.CommonDataPath = Path.Combine(Folder, "data");
        _previousUserFolder = UserSettingsManager.SettingsFolder;
        UserSettingsManager.SettingsFolder = Path.Combine(Folder, "user");
        Globals.GetCurrentUserSID = null;
        Globals.AlternativeApplyActionToRegistry = null;
        Globals.GlobalSettingsManager = new GlobalSettingsManager();
        Globals.SettingCollection = new SettingCollection();
    }

    public string Folder { get; }

    public void Dispose()
    {
        Globals.GetCurrentUserSID = null;
        Globals.AlternativeApplyActionToRegistry = null;
        UserSettingsManager.SettingsFolder = _previousUserFolder;
        SharedConfig.CommonDataPath = _previousDataPath;
        Environment.SetEnvironmentVariable("REGISTRY_STANDIN_FILE", _previousRegistryFile);
        // A service started by the test logs into this folder; later tests must not recreate it.
        Internals.Log = null;
        // A stopped service's deferred writes may still be finishing in the folder.
        for (int attempt = 0; ; attempt++)
        {
            try { Directory.Delete(Folder, true); return; }
            catch (IOException) when (attempt < 20) { Thread.Sleep(100); }
        }
    }
}
