/*
 * Reads auto-reapply events from a JSON-lines log shared by all users, and tracks per user which
 * event IDs have already been shown, so callers can fetch only unseen events. The constructor
 * builds both paths and loads the shown IDs into memory. GetNewEvents filters ReadAllEvents
 * against that set, while MarkEventsAsShown and ClearShownEvents update both the set and its file.
 * Read and write errors are caught and logged at debug level, so callers get empty or partial
 * results rather than exceptions.
 */
using MelsaRa.ShutUp10.Lib.Engine.Config;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using MelsaRa.Shared.Lib.Base.Logging;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.ShutUp10.Lib.Premium.Logic.AutoReapply;

public class AutoReapplyEvent
{
	public Guid EventId { get; set; }
	public DateTime Timestamp { get; set; }
	public string RegistryKey { get; set; }
	public string ValueName { get; set; }
	public object ExpectedValue { get; set; }
	public object DetectedValue { get; set; }
	public bool Reapplied { get; set; }
	public string UserName { get; set; }
	public string ErrorMessage { get; set; }
	/// <summary>The Setting ID this event covers (e.g. "DiagTrackService").</summary>
	public string SettingId { get; set; } = string.Empty;
	/// <summary>Display text for the setting, as returned by SettingDisplayName.GetNameWithCode.</summary>
	public string SettingName => SettingDisplayName.GetNameWithCode(SettingId);
}

public class AutoReapplyEventReader
{
	private readonly string _logFilePath;
	private readonly string _shownEventsFilePath;
	/// <summary>
	/// The constructor always sets this, so the null-conditional uses below still run their work.
	/// </summary>
	private HashSet<Guid>? _shownEventIds;

	public AutoReapplyEventReader()
	{
		// Log file is in CommonApplicationData - centralized like RegistryChangesLogFileName
		var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		var logDir = Path.Combine(commonAppData, "OO Software", "OO ShutUp10", "AutoReapply");
		_logFilePath = Path.Combine(logDir, SharedGlobals.AutoReapplyEventLogFileName);

		// Shown events tracking stays per-user in LocalApplicationData (UI state, not system data)
		var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		var shownDir = Path.Combine(localAppData, "OO Software", "OO ShutUp10", "AutoReapply");
		// Only the per-user folder is created, because the shown-ID file is written there; the
		// shared log folder is only read, and a missing log file yields no events.
		Directory.CreateDirectory(shownDir);
		_shownEventsFilePath = Path.Combine(shownDir, SharedGlobals.AutoReapplyEventsShownFileName);

		LoadShownEvents();
	}

	public List<AutoReapplyEvent> GetNewEvents()
	{
		// An event counts as new only when its ID is absent from the shown set.
		return ReadAllEvents().Where(e => !_shownEventIds?.Contains(e.EventId) == true).ToList();
	}

	public void MarkEventsAsShown(IEnumerable<Guid> eventIds)
	{
		foreach (var id in eventIds)
		{
			_shownEventIds?.Add(id);
		}
		// The whole set is rewritten on each call; marking an ID twice changes nothing.
		SaveShownEvents();
	}

	public List<AutoReapplyEvent> ReadAllEvents()
	{
		var events = new List<AutoReapplyEvent>();
		// If the file cannot be read at all, the outer catch returns the events gathered so far,
		// which is an empty list when ReadAllLines fails.
		try
		{
			if (!File.Exists(_logFilePath))
			{
				return events;
			}
			
			var lines = File.ReadAllLines(_logFilePath, Encoding.UTF8);
			foreach (var line in lines)
			{
				// NUL padding is stripped first, so lines holding only NUL characters are skipped
				// as blank.
				var cleaned = line.Trim('\0');
				if (string.IsNullOrWhiteSpace(cleaned))
				{
					continue;
				}
				
				// A bad line is logged and skipped, and the lines after it are still read.
				try
				{
					var evt = JsonSerializer.Deserialize<AutoReapplyEvent>(cleaned);
					if (evt != null)
					{
						events.Add(evt);
					}
				}
				catch (Exception ex)
				{
					Log?.Debug($"Failed to deserialize event line: {ex.Message}");
				}
			}
		}
		catch (Exception ex)
		{
			Log?.Debug($"Error reading auto-reapply events: {ex.Message}");
		}
		return events;
	}

	private void LoadShownEvents()
	{
		_shownEventIds = new HashSet<Guid>();
		try
		{
			if (File.Exists(_shownEventsFilePath))
			{
				var lines = File.ReadAllLines(_shownEventsFilePath);
				foreach (var line in lines)
				{
					// Lines that are not valid GUIDs are ignored, so a damaged file loses only
					// those entries.
					if (Guid.TryParse(line.Trim(), out var id))
					{
						_shownEventIds.Add(id);
					}
				}
			}
		}
		catch (Exception ex)
		{
			Log?.Debug($"Error loading shown events: {ex.Message}");
		}
	}

	private void SaveShownEvents()
	{
		try
		{
			// At most the 1000 newest IDs are written, and the file is replaced, not appended.
			var lines = _shownEventIds?.TakeLast(1000).Select(id => id.ToString());
			if (lines != null)
			{
				File.WriteAllLines(_shownEventsFilePath, lines);
			}
		}
		catch (Exception ex)
		{
			Log?.Debug($"Error saving shown events: {ex.Message}");
		}
	}

	public void ClearShownEvents()
	{
		// After this, GetNewEvents returns every event in the log again.
		_shownEventIds?.Clear();
		try
		{
			if (File.Exists(_shownEventsFilePath))
			{
				File.Delete(_shownEventsFilePath);
			}
		}
		catch (Exception ex)
		{
			Log?.Debug($"Error clearing shown events: {ex.Message}");
		}
	}
}
