using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.Shared.Lib.Base.Logging;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using System.Resources;

namespace MelsaRa.ShutUp10.Lib.Premium.Logic;

/// <summary>
/// Centralised helper for turning a raw Setting ID (e.g. "DiagTrackService")
/// into its human-readable display name.
///
/// The Setting ID is looked up in SettingCollection, and the setting's ID is
/// used directly as the resource key for its localised name.
/// </summary>
public static class SettingDisplayName
{
	/// <summary>
	/// The ResourceManager that holds the localised setting names.
	/// </summary>
	public static System.Resources.ResourceManager? SettingsResourceManager { get; set; }

	/// <summary>
	/// Resolves a raw Setting ID to its localised, friendly name via SettingCollection
	/// and SettingsResourceManager. Returns null if the ID isn't known or no
	/// name is defined.
	/// </summary>
	public static string? TryGetLocalizedName(string settingId)
	{
		if (string.IsNullOrEmpty(settingId))
		{
			return null;
		}
		try
		{
			// Until a manager is assigned, no name resolves and every caller gets its fallback.
			var resManager = SettingsResourceManager;
			if (resManager == null)
			{
				return null;
			}

			var setting = MelsaRa.ShutUp10.Lib.Engine.Config.Globals.SettingCollection?.Find(settingId);
			if (setting == null)
			{
				// A warning is logged, rather than debug, because the setting will then be shown
				// by bare ID.
				Log?.Warning("Setting ID '{0}' is not present in this process's SettingCollection - a notification for " +
					"it would show the bare ID without name or description. The service is reporting a setting the " +
					"GUI cannot display.", settingId);
				return null;
			}

			// The setting's ID is the resource key of its name
			var name = resManager.GetString(setting.SettingID.ToString());
			return string.IsNullOrEmpty(name) ? null : name;
		}
		catch (Exception ex)
		{
			Log?.Debug($"Failed to get localized setting name for '{settingId}': {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// Returns "Name (Code)" when a localised friendly name can be resolved,
	/// otherwise just the raw Setting ID.
	/// </summary>
	public static string GetNameWithCode(string settingId)
	{
		if (string.IsNullOrEmpty(settingId))
		{
			return string.Empty;
		}
		var name = TryGetLocalizedName(settingId);
		// No friendly name resolvable: fall back to the raw code alone.
		return string.IsNullOrEmpty(name) ? settingId : $"{name} ({settingId})";
	}
}
