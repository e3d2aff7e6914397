using System.IO;
using System.Text.Json;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Logic;

/// <summary>
/// Finds the data Windows Recall keeps for the current user (%LOCALAPPDATA%\CoreAIPlatform.00),
/// either by scanning the folder here or from the service's detection result.
/// </summary>
public class SafeErase
{
    private const string CoreAIPlatformFolderName = "CoreAIPlatform.00";

    /// <summary>
    /// Opens the page of the secure-erase tool this part is based on.
    /// </summary>
    public static Action? OpenPoweredByLinkCallback { get; set; }

    private readonly string _recallFolderPath;

    public List<string> Files { get; private set; } = new();
    public List<string> Folders { get; private set; } = new();
    public long TotalSize { get; private set; }

    public SafeErase() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CoreAIPlatformFolderName))
    {
    }

    public SafeErase(string recallFolderPath)
    {
        _recallFolderPath = recallFolderPath;
    }

    public bool DoLocalFilesOrFoldersExist => Files.Count > 0 || Folders.Count > 0;

    /// <summary>
    /// Scans the Recall folder in this process. Reparse points (junctions, symbolic links) are
    /// not followed, and one in place of the folder itself is not scanned.
    /// </summary>
    public void Init()
    {
        Files = new List<string>();
        Folders = new List<string>();
        TotalSize = 0;

        if (!Directory.Exists(_recallFolderPath) || IsReparsePoint(_recallFolderPath))
            return;

        Scan(_recallFolderPath);
        foreach (var file in Files)
        {
            try
            {
                var fileInfo = new FileInfo(file);
                if (fileInfo.Exists)
                    TotalSize += fileInfo.Length;
            }
            catch
            {
                // A file that cannot be read adds nothing to the size
            }
        }
    }

    public void InitFromServiceResult(List<string> files, List<string> folders, long totalSize)
    {
        Files = files;
        Folders = folders;
        TotalSize = totalSize;
    }

    /// <summary>
    /// Takes the service's detection result ({"Files":[...],"Folders":[...],"TotalSize":n}).
    /// Returns false when the text is no such result.
    /// </summary>
    public bool InitFromServiceJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            var files = new List<string>();
            var folders = new List<string>();
            long totalSize = 0;
            if (root.TryGetProperty("Files", out var filesElement))
                files.AddRange(filesElement.EnumerateArray().Select(p => p.GetString()).OfType<string>());
            if (root.TryGetProperty("Folders", out var foldersElement))
                folders.AddRange(foldersElement.EnumerateArray().Select(p => p.GetString()).OfType<string>());
            if (root.TryGetProperty("TotalSize", out var totalSizeElement))
                totalSize = totalSizeElement.GetInt64();

            InitFromServiceResult(files, folders, totalSize);
            return true;
        }
        catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException)
        {
            Internals.Log?.Debug("SafeErase: Service detection result unreadable: {0}", ex.Message);
            return false;
        }
    }

    private void Scan(string directory)
    {
        Folders.Add(directory);

        try
        {
            Files.AddRange(Directory.GetFiles(directory));
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("SafeErase: Cannot list files in {0}: {1}", directory, ex.Message);
        }

        string[] subdirs;
        try
        {
            subdirs = Directory.GetDirectories(directory);
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("SafeErase: Cannot list subfolders of {0}: {1}", directory, ex.Message);
            return;
        }

        foreach (var subdir in subdirs)
        {
            if (!IsReparsePoint(subdir))
                Scan(subdir);
        }
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
        catch
        {
            return true;
        }
    }
}
