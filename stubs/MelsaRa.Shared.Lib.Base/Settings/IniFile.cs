// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Settings.IniFile: reads a value from the program's
// INI file, the file beside the program named like it with the extension .ini.
using System.IO;

namespace MelsaRa.Shared.Lib.Base.Settings;

public static class IniFile
{
    /// <summary>The value of key in [section], or an empty string when the file, section or key is absent.</summary>
    public static string Read(string section, string key)
    {
        string path = Path.ChangeExtension(Environment.ProcessPath ?? AppContext.BaseDirectory, ".ini");
        if (!File.Exists(path))
        {
            return string.Empty;
        }

        bool inSection = false;
        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                inSection = string.Equals(line[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase);
            }
            else if (inSection && line.IndexOf('=') is int eq and > 0
                && string.Equals(line[..eq].Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                return line[(eq + 1)..].Trim();
            }
        }

        return string.Empty;
    }
}
