/*
 * Reads the registry-change log, a file with one JSON entry per line that all users share, and
 * shapes it for display by sorting, filtering by entry kind and collapsing repeats. Enable,
 * disable and clear are not done on the file directly. They are sent to the service as pipe
 * messages, and each returns whether the service replied true. Read methods catch errors and
 * return what they have, so a missing or unreadable file looks like an empty log.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Service.Lib.Logging;
using MelsaRa.ShutUp10.Service.Lib.Pipe;
using MelsaRa.Shared.Lib.Base.Logging;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.ShutUp10.Lib.Premium.Logic;

public class LogManager
{
	private readonly string _logFilePath;

	public LogManager()
	{
		var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		var logDir = Path.Combine(commonAppData, "OO Software", "OO ShutUp10", "Logs");
		// Only the path is built and no folder is created, since reading treats a missing file as
		// an empty log.
		_logFilePath = Path.Combine(logDir, SharedGlobals.RegistryChangesLogFileName);
	}

	public List<LogEntry> ReadAllEntries()
	{
		var entries = new List<LogEntry>();

		try
		{
			if (!File.Exists(_logFilePath))
			{
				return entries;
			}

			var lines = File.ReadAllLines(_logFilePath, Encoding.UTF8);

			foreach (var line in lines)
			{
				var cleaned = line.Trim('\0');
				if (string.IsNullOrWhiteSpace(cleaned))
				{
					continue;
				}

				// Only JSON errors are skipped per line. Any other exception leaves the loop
				// through the outer catch and returns the entries read up to that point.
				try
				{
					var entry = JsonSerializer.Deserialize<LogEntry>(cleaned);
					if (entry != null)
					{
						entries.Add(entry);
					}
				}
				catch (JsonException ex)
				{
					Log?.Debug($"Failed to deserialize log entry: {ex.Message}");	
				}
			}
		}
		catch (Exception ex)
		{
			Log?.Debug($"Failed to read log entries: {ex.Message}");	
		}

		return entries;
	}

	public List<LogEntry> ReadRecentEntries(int count)
	{
		// Entries are sorted newest first before Take, so count keeps the most recent ones; a
		// count of zero or less gives an empty list.
		return ReadAllEntries().OrderByDescending(e => e.Timestamp).Take(count).ToList();
	}

	public List<LogEntry> ReadRecentEntries(int count, LogFilterType filter)
	{
		// Filtering happens before Take, so count applies only to matching entries.
		var filtered = FilterEntries(ReadAllEntries(), filter);
		return filtered.OrderByDescending(e => e.Timestamp).Take(count).ToList();
	}

	public List<LogEntry> FilterEntries(List<LogEntry> entries, LogFilterType filter)
	{
		// All and unrecognised filter values return the same list instance, not a copy. Entry
		// types outside both the setting-change group and the message group appear only under All.
		return filter switch
		{
			LogFilterType.RegistryOnly => entries.Where(e => IsRegistrySettingEntry(e)).ToList(),
			LogFilterType.UserOnly => entries.Where(e => IsUserSettingEntry(e)).ToList(),
			LogFilterType.MessagesOnly => entries.Where(e => IsMessageEntry(e)).ToList(),
			LogFilterType.All => entries,
			_ => entries
		};
	}

	private bool IsSettingChangeEntry(LogEntry entry)
	{
		return entry.EntryType == LogEntryType.SettingApplied ||
		       entry.EntryType == LogEntryType.SettingUndone ||
		       entry.EntryType == LogEntryType.AutoReapplyPerformed ||
		       entry.EntryType == LogEntryType.PolicySettingApplied;
	}

	private bool IsRegistrySettingEntry(LogEntry entry)
	{
		return IsSettingChangeEntry(entry) && !entry.IsUserHive;
	}

	private bool IsUserSettingEntry(LogEntry entry)
	{
		return IsSettingChangeEntry(entry) && entry.IsUserHive;
	}

	private bool IsMessageEntry(LogEntry entry)
	{
		return entry.EntryType == LogEntryType.Application ||
		       entry.EntryType == LogEntryType.Windows ||
		       entry.EntryType == LogEntryType.Privacy ||
		       entry.EntryType == LogEntryType.Telemetry ||
		       entry.EntryType == LogEntryType.Registry ||
		       entry.EntryType == LogEntryType.Service ||
		       entry.EntryType == LogEntryType.Task ||
		       entry.EntryType == LogEntryType.VirtualMachine;
	}

	public List<LogEntry> CollapseRepeatedEntries(List<LogEntry> entries)
	{
		// Lists with zero or one entry are returned as the same instance.
		if (entries.Count <= 1)
			return entries;

		var collapsed = new List<LogEntry>();
		var seenCombinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var entry in entries)
		{
			// Only collapse repeated setting change entries
			if (string.IsNullOrEmpty(entry.SettingId) || !IsSettingChangeEntry(entry))
			{
				collapsed.Add(entry);
				continue;
			}

			// Use SettingId + EntryType as key for deduplication
			var key = $"{entry.SettingId}|{entry.EntryType}";

			// If we haven't seen this combination yet, add it and mark as seen
			if (seenCombinations.Add(key))
			{
				collapsed.Add(entry);
			}
			// If we've already seen this combination, skip the subsequent entry
		}

		return collapsed;
	}

	public bool EnableLogging()
	{
		return SendLogControlMessage("EnableLogging");
	}

	public bool DisableLogging()
	{
		return SendLogControlMessage("DisableLogging");
	}

	public bool ClearLog()
	{
		return SendLogControlMessage("ClearLog");
	}

	public bool IsLoggingEnabled()
	{
		// Reads the global settings file the service keeps the switch in, rather than asking the
		// service. It reports enabled when settings are not loaded.
		Globals.GlobalSettingsManager?.Load();
		return Globals.GlobalSettingsManager?.GlobalSettings?.RegistryChangeLoggingEnabled ?? true;
	}

	public int GetEntryCount()
	{
		try
		{
			if (!File.Exists(_logFilePath))
			{
				return 0;
			}

			// Counts non-blank lines without NUL trimming or JSON parsing, so the result can
			// differ from ReadAllEntries().Count; any error gives 0.
			var lines = File.ReadAllLines(_logFilePath);
			return lines.Count(line => !string.IsNullOrWhiteSpace(line));
		}
		catch
		{
			return 0;
		}
	}

	private bool SendLogControlMessage(string action)
	{
		try
		{
			// A new pipe client is opened and disposed for each action.
			using var pipeClient = new PipeClient();
			var messageId = new Service.Lib.Messaging.RegistryMessageID
			{
				Action = action
			};
			// Only a true reply counts as success, and any exception gives false.
			return pipeClient.SendMessage(messageId) == true;
		}
		catch (Exception ex)
		{
			Log?.Debug($"Failed to send log control message '{action}': {ex.Message}");	
			return false;
		}
	}
}
