/*
 * Tests SafeErase's detection of a recall data folder, both by scanning the disk and from a JSON
 * answer of the service, and AppBuster's choice of copilot packages from a package list. Each test
 * works under its own folder in the system temp directory. The constructor creates that folder and
 * Dispose deletes it with everything below, so no test sees another's files.
 */
using System.IO;
using System.Text.Json;
using MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Logic;
using MelsaRa.ShutUp10.Service.Lib.Messaging;

namespace MelsaRa.ShutUp10.Tests;

public class RecallTerminatorTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps repeated or parallel runs apart; the N format gives 32 hex digits
    /// without hyphens.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "RecallTerminatorTests-" + Guid.NewGuid().ToString("N"));

    public RecallTerminatorTests()
    {
        Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The counts the local tests expect follow from this layout: three folders (the root, UKP and
    /// ImageStore), two files, and 100 + 250 = 350 bytes. Returns the root path.
    /// </summary>
    private string MakeRecallFolder()
    {
        var recall = Path.Combine(_root, "CoreAIPlatform.00");
        Directory.CreateDirectory(Path.Combine(recall, "UKP", "ImageStore"));
        File.WriteAllBytes(Path.Combine(recall, "UKP", "ukg.db"), new byte[100]);
        File.WriteAllBytes(Path.Combine(recall, "UKP", "ImageStore", "shot1"), new byte[250]);
        return recall;
    }

    [Fact]
    public void LocalDetection_FindsRecallFilesFoldersAndSize()
    {
        var safeErase = new SafeErase(MakeRecallFolder());
        // Init runs before any property is read, as in every local test here.
        safeErase.Init();

        Assert.True(safeErase.DoLocalFilesOrFoldersExist);
        Assert.Equal(2, safeErase.Files.Count);
        // Three folders means the root itself is counted along with UKP and ImageStore.
        Assert.Equal(3, safeErase.Folders.Count);
        Assert.Equal(350, safeErase.TotalSize);
    }

    [Fact]
    public void LocalDetection_SkipsAMissingFolderAndDoesNotFollowLinks()
    {
        // Nothing is created under this path (MakeRecallFolder is not called first), so the scan
        // has nothing to find.
        var missing = new SafeErase(Path.Combine(_root, "CoreAIPlatform.00"));
        missing.Init();
        Assert.False(missing.DoLocalFilesOrFoldersExist);

        var elsewhere = MakeRecallFolder();
        var link = Path.Combine(_root, "Profile", "CoreAIPlatform.00");
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        // Creating a symbolic link can need extra rights on Windows. The root passed in is itself
        // a link, and it must yield nothing even though its target holds the full fixture.
        Directory.CreateSymbolicLink(link, elsewhere);
        var linked = new SafeErase(link);
        linked.Init();
        Assert.False(linked.DoLocalFilesOrFoldersExist);

        var outside = Path.Combine(_root, "Outside");
        Directory.CreateDirectory(outside);
        File.WriteAllBytes(Path.Combine(outside, "foreign.txt"), new byte[1000]);
        // This link inside the real folder points at a folder holding a 1000-byte file. The total
        // staying at 350 shows the scan neither lists nor sizes anything reached through the link.
        Directory.CreateSymbolicLink(Path.Combine(elsewhere, "UKP", "Escape"), outside);
        var safeErase = new SafeErase(elsewhere);
        safeErase.Init();
        Assert.DoesNotContain(safeErase.Files, p => p.Contains("foreign.txt"));
        Assert.Equal(350, safeErase.TotalSize);
    }

    [Fact]
    public void ServiceDetection_ReadsTheServiceAnswer_AndRefusesAnUnreadableOne()
    {
        // Built from the shared message type and serialized with System.Text.Json, so the field
        // names are whatever that type serializes to.
        var answer = JsonSerializer.Serialize(new RecallFolderDetectionResult
        {
            Files = new List<string> { @"C:\Users\a\AppData\Local\CoreAIPlatform.00\UKP\ukg.db" },
            Folders = new List<string> { @"C:\Users\a\AppData\Local\CoreAIPlatform.00", @"C:\Users\a\AppData\Local\CoreAIPlatform.00\UKP" },
            TotalSize = 4096
        });

        // The local path does not exist, so everything asserted next comes from the JSON alone.
        var safeErase = new SafeErase(Path.Combine(_root, "CoreAIPlatform.00"));
        Assert.True(safeErase.InitFromServiceJson(answer));

        Assert.True(safeErase.DoLocalFilesOrFoldersExist);
        Assert.Single(safeErase.Files);
        Assert.Equal(2, safeErase.Folders.Count);
        Assert.Equal(4096, safeErase.TotalSize);

        // An empty result is valid and accepted, yet it replaces the earlier state: nothing exists
        // afterwards.
        Assert.True(safeErase.InitFromServiceJson(JsonSerializer.Serialize(new RecallFolderDetectionResult())));
        Assert.False(safeErase.DoLocalFilesOrFoldersExist);

        // Three rejected forms: a JSON literal that is no object, text that is no JSON, and an
        // object whose Files field has the wrong type.
        Assert.False(safeErase.InitFromServiceJson("false"));
        Assert.False(safeErase.InitFromServiceJson("not json"));
        Assert.False(safeErase.InitFromServiceJson("{\"Files\":\"x\"}"));
    }

    [Fact]
    public void CopilotApps_AreFoundInThePackageList()
    {
        // Of the four packages only the copilot and office-hub families are expected, so the
        // Contoso package with "Copilot" in its name does not match.
        var packages = new AppPackageList(new[]
        {
            new AppPackage("Microsoft.WindowsCalculator_8wekyb3d8bbwe", "Microsoft.WindowsCalculator_11.2_x64__8wekyb3d8bbwe"),
            new AppPackage("microsoft.copilot_8wekyb3d8bbwe", "Microsoft.Copilot_1.25_x64__8wekyb3d8bbwe"),
            new AppPackage("Microsoft.MicrosoftOfficeHub_8wekyb3d8bbwe", "Microsoft.MicrosoftOfficeHub_19.2_x64__8wekyb3d8bbwe"),
            new AppPackage("Contoso.MyCopilot_abc", "Contoso.MyCopilot_1.0_x64__abc")
        });

        var appBuster = new AppBuster(packages);

        Assert.True(appBuster.IsCopilotAppInstalled);
        // Sequence equality also pins the order, which is the order of the input list, compared on
        // family name.
        Assert.Equal(new[] { "microsoft.copilot_8wekyb3d8bbwe", "Microsoft.MicrosoftOfficeHub_8wekyb3d8bbwe" },
            appBuster.CopilotApps.Select(p => p.FamilyName));
    }
}
