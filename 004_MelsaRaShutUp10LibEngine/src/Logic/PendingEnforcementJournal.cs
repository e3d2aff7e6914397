using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using System.Globalization;
using System.Text;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// Setting states the program wrote itself while the service did not write for it. The
    /// service merges them into its enforcement snapshot at start. The journal is a text file
    /// in the product's common data folder, one line per change: stamp, setting ID, state (1, 0 or - for
    /// none); for an ID given more than once the last line wins.
    /// </summary>
    public static class PendingEnforcementJournal
    {
        private const string JournalFileName = "PendingEnforcement.journal";

        /// <summary>More lines than this are compacted to the last line per setting.</summary>
        private const int CompactThreshold = 500;

        private static readonly object _lock = new();

        /// <summary>The journal file, in the product's common data folder.</summary>
        private static string FilePath => Path.Combine(SharedConfig.CommonDataPath, JournalFileName);

        /// <summary>Whether this process journals its own writes (the desktop program).</summary>
        public static bool IsEnabled { get; private set; }

        /// <summary>
        /// Starts journaling: from now on every setting change the program writes without the
        /// service is added to the journal.
        /// </summary>
        public static void Enable()
        {
            IsEnabled = true;
            Globals.OnSettingStateChanged -= OnSettingStateChanged;
            Globals.OnSettingStateChanged += OnSettingStateChanged;
        }

        private static void OnSettingStateChanged(string id, bool? previous, bool? current)
        {
            if (IsEnabled && Globals.AlternativeApplyActionToRegistry == null)
                Append(id, current);
        }

        /// <summary>Adds the state of one setting to the journal.</summary>
        public static void Append(string id, bool? value)
        {
            if (string.IsNullOrEmpty(id))
                return;
            lock (_lock)
            {
                try
                {
                    WithFile(stream =>
                    {
                        var lines = ReadLines(stream);
                        long stamp = Math.Max(DateTime.UtcNow.Ticks, lines.Count == 0 ? 0 : lines.Max(l => l.Stamp) + 1);
                        lines.Add(new JournalLine(stamp, id, value));
                        if (lines.Count > CompactThreshold)
                        {
                            lines = lines.GroupBy(l => l.Id, StringComparer.OrdinalIgnoreCase)
                                .Select(g => g.OrderBy(l => l.Stamp).Last()).OrderBy(l => l.Stamp).ToList();
                        }
                        WriteLines(stream, lines);
                    });
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Internals.Log?.Error(ex, "Could not write the pending enforcement journal {0}", FilePath);
                }
            }
        }

        /// <summary>
        /// Reads the journal: the last state per setting ID and the stamp of the newest line read.
        /// False when there is no journal, it is empty or it cannot be read.
        /// </summary>
        public static bool TryRead(out Dictionary<string, bool?> pending, out long readStamp)
        {
            pending = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
            readStamp = 0;
            List<JournalLine> lines = new();
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(FilePath))
                        return false;
                    WithFile(stream => lines = ReadLines(stream));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Internals.Log?.Error(ex, "Could not read the pending enforcement journal {0}", FilePath);
                    return false;
                }
            }
            if (lines.Count == 0)
                return false;
            foreach (var line in lines.OrderBy(l => l.Stamp))
                pending[line.Id] = line.Value;
            readStamp = lines.Max(l => l.Stamp);
            return true;
        }

        /// <summary>The pending states, or none when there is no journal.</summary>
        public static IEnumerable<KeyValuePair<string, bool?>> ReadPendingChanges()
        {
            return TryRead(out var pending, out _) ? pending : new Dictionary<string, bool?>();
        }

        /// <summary>
        /// Removes the lines up to the given stamp; lines added after that read stay. The file is
        /// deleted when nothing is left.
        /// </summary>
        public static void RemoveMerged(long readStamp)
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(FilePath))
                        return;
                    bool empty = false;
                    WithFile(stream =>
                    {
                        var rest = ReadLines(stream).Where(l => l.Stamp > readStamp).ToList();
                        WriteLines(stream, rest);
                        empty = rest.Count == 0;
                    });
                    if (empty)
                        File.Delete(FilePath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Internals.Log?.Error(ex, "Could not update the pending enforcement journal {0}", FilePath);
                }
            }
        }

        /// <summary>
        /// Opens the journal exclusively (the program and the service share it) and runs the action;
        /// retries a few times while the other side has it open.
        /// </summary>
        private static void WithFile(Action<FileStream> action)
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    action(stream);
                    return;
                }
                catch (IOException) when (attempt < 10 && File.Exists(path))
                {
                    Thread.Sleep(50);
                }
            }
        }

        private static List<JournalLine> ReadLines(FileStream stream)
        {
            var result = new List<JournalLine>();
            stream.Position = 0;
            using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var parts = line.Split('\t');
                if (parts.Length != 3 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long stamp) || parts[1].Length == 0)
                    continue;
                if (parts[2] is not ("1" or "0" or "-"))
                    continue;
                result.Add(new JournalLine(stamp, parts[1], parts[2] == "-" ? null : parts[2] == "1"));
            }
            return result;
        }

        private static void WriteLines(FileStream stream, List<JournalLine> lines)
        {
            var text = new StringBuilder();
            foreach (var line in lines)
            {
                text.Append(line.Stamp.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(line.Id).Append('\t')
                    .Append(line.Value == true ? "1" : line.Value == false ? "0" : "-").Append('\n');
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            stream.Position = 0;
            stream.SetLength(0);
            stream.Write(bytes, 0, bytes.Length);
        }

        private readonly record struct JournalLine(long Stamp, string Id, bool? Value);
    }
}
