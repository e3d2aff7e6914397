using MelsaRa.Shared.Lib.Base.Logging;
using System.Text;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// Settings files for export and import: a text file with one setting per line, its ID and
    /// "+" (applied) or "-" (not applied). Lines starting with "#" are comments: the header at the
    /// top and an explanation above each setting.
    /// </summary>
    public static class SettingFile
    {
        /// <summary>
        /// Writes the settings with a known state; the explanation callback gives the comment above
        /// each setting (null for none). False when the file cannot be written.
        /// </summary>
        public static bool Save(RegSettingList settings, string path, string header, Func<string, string?>? explanation)
        {
            try
            {
                var text = new StringBuilder();
                foreach (var line in SplitLines(header))
                    text.Append("# ").AppendLine(line);
                foreach (var entry in settings.Where(e => !string.IsNullOrEmpty(e?.ID) && e.Enabled.HasValue))
                {
                    text.AppendLine();
                    foreach (var line in SplitLines(explanation?.Invoke(entry.ID!)))
                        text.Append("# ").AppendLine(line);
                    text.Append(entry.ID).Append('\t').AppendLine(entry.Enabled == true ? "+" : "-");
                }
                File.WriteAllText(path, text.ToString(), Encoding.UTF8);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                Internals.Log?.Error(ex, "Could not write the settings file {0}", path);
                return false;
            }
        }

        /// <summary>
        /// Reads a settings file; lines that are no setting entry are skipped. Null when the file
        /// cannot be read.
        /// </summary>
        public static RegSettingList? Load(string path)
        {
            try
            {
                var result = new RegSettingList();
                foreach (var rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith('#'))
                        continue;
                    var parts = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2 || (parts[1] != "+" && parts[1] != "-"))
                        continue;
                    result.Add(new SettingCollection.SettingFileEntry { ID = parts[0], Enabled = parts[1] == "+" });
                }
                return result;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                Internals.Log?.Error(ex, "Could not read the settings file {0}", path);
                return null;
            }
        }

        private static IEnumerable<string> SplitLines(string? text)
        {
            return string.IsNullOrEmpty(text) ? Array.Empty<string>() : text.Replace("\r\n", "\n").Split('\n');
        }
    }
}
