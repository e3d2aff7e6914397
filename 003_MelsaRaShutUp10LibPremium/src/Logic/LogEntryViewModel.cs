/*
 * Wraps one registry-change log entry for data binding, turning raw keys into display text through
 * resource lookups. Message, SettingName and Source each look up text in a resource manager. When
 * no text is found, they fall back to the raw key or the enum name. Message and SettingName are
 * computed once per instance and then cached. SettingName tries the localized setting name first,
 * then a description built by FormatDescription, and finally the bare setting ID.
 */
using System.ComponentModel;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using MelsaRa.Shared.Lib.Base.Logging;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.ShutUp10.Lib.Premium.Logic;

public class LogEntryViewModel : INotifyPropertyChanged
{
	private readonly LogEntry _logEntry;
	/// <summary>
	/// Forwards to SettingDisplayName, so setting it changes name lookups for every instance and
	/// for every other caller of that helper.
	/// </summary>
	public static System.Resources.ResourceManager _settingsResourceManager
	{
		get => SettingDisplayName.SettingsResourceManager;
		set => SettingDisplayName.SettingsResourceManager = value;
	}

	public LogEntryViewModel(LogEntry logEntry)
	{
		_logEntry = logEntry ?? throw new ArgumentNullException(nameof(logEntry));
	}

	public LogEntry LogEntry => _logEntry;

	public DateTime LocalTimestamp => _logEntry.Timestamp.ToLocalTime();
	public string TimestampFormatted => LocalTimestamp.ToString("yyyy-MM-dd HH:mm:ss");
	public string EntryType => _logEntry.EntryType.ToString();

	private string? _cachedMessage;
	public string Message
	{
		get
		{
			if (_cachedMessage != null) return _cachedMessage;
			
			try
			{
				// A missing resource and a failing lookup both fall back to MessageKey. The result
				// is cached either way, so a later culture change does not refresh it.
				var localized = Service.Lib.Properties.LogMessages.ResourceManager.GetString(_logEntry.MessageKey);
				if (!string.IsNullOrEmpty(localized))
				{
					_cachedMessage = localized;
					return _cachedMessage;
				}
				_cachedMessage = _logEntry.MessageKey;
			}
			catch (Exception ex)
			{
				Log?.Debug($"Failed to get localized message for '{_logEntry.MessageKey}': {ex.Message}");
				_cachedMessage = _logEntry.MessageKey;
			}
			return _cachedMessage;
		}
	}

	private string? FormatDescription()
	{
		// Description texts sit beside the messages, under the message key with a ".Description"
		// suffix.
		var descriptionKey = _logEntry.MessageKey + ".Description";
		try
		{
			var descriptionTemplate = Service.Lib.Properties.LogMessages.ResourceManager.GetString(descriptionKey);
			if (string.IsNullOrEmpty(descriptionTemplate))
				return null;

			// For events with parameters, format the description with values from AdditionalData
			if (!string.IsNullOrEmpty(_logEntry.AdditionalData) && descriptionTemplate.Contains("{0}"))
			{
				using var json = System.Text.Json.JsonDocument.Parse(_logEntry.AdditionalData);
				var root = json.RootElement;

				// Only this key supplies arguments, and a missing JSON property becomes an empty
				// string. Any other key whose template contains "{0}" gets the template back
				// unformatted. Invalid AdditionalData JSON throws and lands in the catch, which
				// gives null.
				object[] descriptionArgs = _logEntry.MessageKey switch
				{
					"Log.InstalledApplicationDetected" => new object[]
					{
						root.TryGetProperty("ApplicationName", out var appName) ? appName.GetString() ?? string.Empty : string.Empty,
						root.TryGetProperty("Version", out var ver) ? ver.GetString() ?? string.Empty : string.Empty
					},
					_ => Array.Empty<object>()
				};

				if (descriptionArgs.Length > 0)
				{
					return string.Format(descriptionTemplate, descriptionArgs);
				}
			}

			return descriptionTemplate;
		}
		catch (Exception ex)
		{
			Log?.Debug($"Failed to format description for '{_logEntry.MessageKey}': {ex.Message}");
			return null;
		}
	}

	public string SettingId => _logEntry.SettingId ?? string.Empty;

	private string? _SettingName;
	public string SettingName
	{
		get
		{
			if (_SettingName == null)
			{
				// An empty SettingId gives null here and falls through the chain. The final value
				// is never null, so the chain runs only once per instance.
				_SettingName = SettingDisplayName.TryGetLocalizedName(SettingId);
				if (string.IsNullOrEmpty(_SettingName))
				{
					_SettingName = FormatDescription() ?? SettingId;
				}
			}
			return _SettingName ?? string.Empty;
		}
	}
	
	public string Source
	{
		get
		{
			var sourceKey = _logEntry.Source.ToString();
			// A Source value named X looks up "PremiumLog_Source_X"; when that resource is
			// missing, the enum name itself is shown.
			var localized = MelsaRa.ShutUp10.Lib.Premium.Properties.Resources.ResourceManager.GetString($"PremiumLog_Source_{sourceKey}", MelsaRa.ShutUp10.Lib.Premium.Properties.Resources.Culture);
			return string.IsNullOrEmpty(localized) ? sourceKey : localized;
		}
	}
	
	public string Level => _logEntry.Level.ToString();
	public string AdditionalData => _logEntry.AdditionalData ?? string.Empty;

	public event PropertyChangedEventHandler? PropertyChanged;

	protected virtual void OnPropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
}
