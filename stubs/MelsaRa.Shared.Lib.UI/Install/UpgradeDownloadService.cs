// Stand-in for the maker's upgrade download types (MelsaRa.Shared.Lib.Install: UpgradeDownloadService, UpgradeResolveResult,
// UntrustedUpdateSourceException): resolves the upgrade address, downloads the package and checks its Authenticode signature.
using System.Net.Http;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.Lib.Install;

public class UpgradeResolveResult
{
    public UpgradeResolveResult(Uri resolvedUri, bool isBinaryDownload, bool isMsi)
    {
        ResolvedUri = resolvedUri;
        IsBinaryDownload = isBinaryDownload;
        IsMsi = isMsi;
    }

    public Uri ResolvedUri { get; }
    public bool IsBinaryDownload { get; }
    public bool IsMsi { get; }
}

/// <summary>
/// The upgrade address led to a source that is not https or not on the domain it started from.
/// </summary>
public class UntrustedUpdateSourceException : Exception
{
    public UntrustedUpdateSourceException(string message) : base(message)
    {
    }
}

public sealed class UpgradeDownloadService : IDisposable
{
    private readonly string _downloadPath;
    private readonly HttpClient _httpClient = new();
    private string? _downloadedFile;

    public UpgradeDownloadService(string? downloadPath)
    {
        _downloadPath = string.IsNullOrEmpty(downloadPath) ? System.IO.Path.GetTempPath() : downloadPath;
    }

    /// <summary>
    /// Follows the address to its end and tells whether it is a package (exe or msi) or a web page.
    /// </summary>
    public async Task<UpgradeResolveResult> ResolveUpgradeUriAsync(string upgradeUri, CancellationToken cancellationToken)
    {
        var start = new Uri(upgradeUri, UriKind.Absolute);
        CheckTrusted(start, start);

        using var request = new HttpRequestMessage(HttpMethod.Head, start);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var resolved = response.RequestMessage?.RequestUri ?? start;
        CheckTrusted(start, resolved);

        string path = resolved.AbsolutePath;
        string mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        bool isMsi = path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || mediaType.Contains("msi", StringComparison.OrdinalIgnoreCase);
        bool isBinary = isMsi
                        || path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        || mediaType is "application/octet-stream" or "application/x-msdownload";

        return new UpgradeResolveResult(resolved, isBinary, isMsi);
    }

    /// <summary>
    /// Downloads the package into the download folder and returns its path.
    /// </summary>
    public async Task<string> DownloadAsync(UpgradeResolveResult resolveResult, IProgress<(long bytesReceived, long totalBytes)>? progress, CancellationToken cancellationToken)
    {
        CheckTrusted(resolveResult.ResolvedUri, resolveResult.ResolvedUri);
        System.IO.Directory.CreateDirectory(_downloadPath);

        string fileName = System.IO.Path.GetFileName(resolveResult.ResolvedUri.LocalPath);
        if (string.IsNullOrEmpty(fileName))
            fileName = resolveResult.IsMsi ? "upgrade.msi" : "upgrade.exe";
        string target = System.IO.Path.Combine(_downloadPath, fileName);

        using var response = await _httpClient.GetAsync(resolveResult.ResolvedUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        CheckTrusted(resolveResult.ResolvedUri, response.RequestMessage?.RequestUri ?? resolveResult.ResolvedUri);

        long total = response.Content.Headers.ContentLength ?? -1;
        _downloadedFile = target;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var file = System.IO.File.Create(target))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                progress?.Report((received, total));
            }
        }

        return target;
    }

    /// <summary>
    /// True when the file carries a valid Authenticode signature that Windows trusts.
    /// </summary>
    public bool VerifySignature(string filePath)
    {
        if (!OperatingSystem.IsWindows() || !System.IO.File.Exists(filePath))
            return false;

        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath
        };
        IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0,
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = fileInfoPtr,
                dwStateAction = 0,
                dwProvFlags = 0x00000080 // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            Guid action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// Deletes the downloaded package.
    /// </summary>
    public void Cleanup()
    {
        if (_downloadedFile == null)
            return;

        try
        {
            System.IO.File.Delete(_downloadedFile);
        }
        catch (Exception)
        {
        }
        _downloadedFile = null;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private static void CheckTrusted(Uri start, Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new UntrustedUpdateSourceException("Not an https address: " + uri);

        if (!string.Equals(BaseDomain(start.Host), BaseDomain(uri.Host), StringComparison.OrdinalIgnoreCase))
            throw new UntrustedUpdateSourceException("The address left its domain: " + uri.Host);
    }

    private static string BaseDomain(string host)
    {
        var labels = host.Split('.');
        return labels.Length <= 2 ? host : string.Join('.', labels[^2..]);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);
}
