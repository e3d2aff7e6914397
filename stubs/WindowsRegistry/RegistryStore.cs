// Part of the Windows registry stand-in (non-Windows builds): keeps all keys and values in ONE JSON file, named by
// the environment variable REGISTRY_STANDIN_FILE (default: registry-standin.json in the temp folder). Every access
// reads the file anew, so one process sees what another wrote; a change holds a lock file while it reads, changes
// and replaces the file (write to a temporary file, then rename).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Win32;

internal sealed class RegistryNode
{
    public Dictionary<string, RegistryNode> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, (RegistryValueKind Kind, object Data)> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
}

internal static class RegistryStore
{
    public const string FileVariable = "REGISTRY_STANDIN_FILE";

    private static readonly object _processLock = new();

    public static string FilePath
    {
        get
        {
            string? path = Environment.GetEnvironmentVariable(FileVariable);
            return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "registry-standin.json") : Path.GetFullPath(path);
        }
    }

    /// <summary>Runs a query on the stored hives (name -> root node).</summary>
    public static T Read<T>(Func<Dictionary<string, RegistryNode>, T> query) => query(Load(FilePath));

    /// <summary>Runs a change on the stored hives and saves them, under the lock.</summary>
    public static T Write<T>(Func<Dictionary<string, RegistryNode>, T> change)
    {
        string path = FilePath;
        lock (_processLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using FileStream fileLock = AcquireLock(path + ".lock");
            var hives = Load(path);
            T result = change(hives);
            Save(path, hives);
            return result;
        }
    }

    private static FileStream AcquireLock(string lockPath)
    {
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (waited.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(5);
            }
        }
    }

    private static Dictionary<string, RegistryNode> Load(string path)
    {
        var hives = new Dictionary<string, RegistryNode>(StringComparer.OrdinalIgnoreCase);
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return hives;
        }

        if (JsonNode.Parse(text) is JsonObject root)
        {
            foreach (var hive in root)
            {
                hives[hive.Key] = ReadNode((JsonObject)hive.Value!);
            }
        }

        return hives;
    }

    private static RegistryNode ReadNode(JsonObject json)
    {
        var node = new RegistryNode();
        if (json["keys"] is JsonObject keys)
        {
            foreach (var key in keys)
            {
                node.Keys[key.Key] = ReadNode((JsonObject)key.Value!);
            }
        }

        if (json["values"] is JsonObject values)
        {
            foreach (var value in values)
            {
                var kind = Enum.Parse<RegistryValueKind>((string)value.Value!["kind"]!);
                JsonNode data = value.Value!["data"]!;
                // Only DWord data is kept as a number here. Every other kind is cast to a string,
                // so binary, QWord and multi-string values do not survive as they do in the
                // Windows registry, which keeps each in its own type.
                object stored = kind == RegistryValueKind.DWord ? (int)data : (string)data!;
                node.Values[value.Key] = (kind, stored);
            }
        }

        return node;
    }

    private static void Save(string path, Dictionary<string, RegistryNode> hives)
    {
        var root = new JsonObject();
        foreach (var hive in hives)
        {
            root[hive.Key] = WriteNode(hive.Value);
        }

        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tempPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tempPath, path, overwrite: true);
    }

    private static JsonObject WriteNode(RegistryNode node)
    {
        var keys = new JsonObject();
        foreach (var key in node.Keys)
        {
            keys[key.Key] = WriteNode(key.Value);
        }

        var values = new JsonObject();
        foreach (var value in node.Values)
        {
            JsonNode data = value.Value.Data is int i ? JsonValue.Create(i) : JsonValue.Create((string)value.Value.Data);
            values[value.Key] = new JsonObject { ["kind"] = value.Value.Kind.ToString(), ["data"] = data };
        }

        return new JsonObject { ["keys"] = keys, ["values"] = values };
    }
}
