// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Support.SupportText: builds the plain-text
// report a user sends to support (product, version, key/value lines, attached files).
using System.IO;
using System.Text;

namespace MelsaRa.Shared.Lib.Base.Support;

public class SupportText
{
    private readonly StringBuilder _text = new();

    public SupportText(string product, string version)
    {
        _text.AppendLine(product + " " + version);
        _text.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        AddSeparator();
    }

    public string Text => _text.ToString();

    public void AddText(string text) => _text.AppendLine(text);

    public void AddText(string key, string? value) => _text.AppendLine(key + ": " + value);

    public void AddSeparator() => _text.AppendLine(new string('-', 40));

    /// <summary>Appends the file's content under its name, or a note when it can't be read.</summary>
    public void AddFile(string name, string? path)
    {
        AddSeparator();
        _text.AppendLine(name + " (" + path + "):");
        try
        {
            _text.AppendLine(File.ReadAllText(path!));
        }
        catch (Exception ex)
        {
            _text.AppendLine("(not readable: " + ex.Message + ")");
        }
    }
}
