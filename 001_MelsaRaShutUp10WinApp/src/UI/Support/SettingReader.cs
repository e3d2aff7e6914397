using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelsaRa.ShutUp10.Lib.Engine.Config;

namespace MelsaRa.ShutUp10.WinApp.UI.Support;

/// <summary>
/// Reads the current registry state of monitored settings off the UI thread.
/// </summary>
internal static class SettingReader
{
    /// <summary>
    /// The settings are looked up on the calling thread; only the registry reads run on the
    /// thread pool. An ID that no longer resolves reads as null.
    /// </summary>
    public static Task<IEnumerable<(string settingId, bool? currentEnabled)>> ReadMonitorStatesAsync(IEnumerable<(string ID, bool MonitorChanges, bool? Enabled)> snapshots)
    {
        var settings = snapshots.Select(s => (s.ID, setting: Globals.SettingCollection.ResolveById(s.ID))).ToList();
        return Task.Run(() => (IEnumerable<(string settingId, bool? currentEnabled)>)settings
            .Select(s => (s.ID, s.setting?.CurrentEnabledState))
            .ToList());
    }
}
