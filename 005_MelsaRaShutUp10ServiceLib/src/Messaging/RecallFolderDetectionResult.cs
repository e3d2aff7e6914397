namespace MelsaRa.ShutUp10.Service.Lib.Messaging;

/// <summary>
/// Answer of DetectRecallFolders: the Recall files and folders found in the caller's profile.
/// </summary>
public class RecallFolderDetectionResult
{
    public List<string> Files { get; set; } = new();
    public List<string> Folders { get; set; } = new();
    public long TotalSize { get; set; }
}
