// Stand-in for the maker's native secure-erase engine, reached through MelsaRa.ShutUp10.RecallTerminator.Lib.Native.NativeMethods.
// Written in managed code from its callers: RunList overwrites every listed file with the passes of the chosen
// method, then deletes the files and (now empty) folders.
using System.IO;
using System.Security.Cryptography;

namespace MelsaRa.ShutUp10.RecallTerminator.Lib.Native;

public static class NativeMethods
{
    public enum ESafeEraseMethode
    {
        Gutmann35
    }

    /// <summary>Progress callback: param is the percentage done; returning 0 cancels.</summary>
    public delegate int SafeEraseCallback(nint param);

    /// <summary>
    /// Erases the entries of a run list: "^path|" per entry, folders ending in '\'. With dryRun
    /// nothing is changed. With deleteAfterErase the overwritten files and the folders are removed.
    /// True when every entry was handled.
    /// </summary>
    public static bool RunList(string runList, ESafeEraseMethode method, bool dryRun, SafeEraseCallback callback, bool deleteAfterErase)
    {
        var entries = runList.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.TrimStart('^'))
            .Where(e => e.Length > 0)
            .ToList();
        var passes = GetPasses(method);
        var success = true;

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            try
            {
                if (entry.EndsWith('\\'))
                {
                    var folder = entry.TrimEnd('\\');
                    if (!dryRun && deleteAfterErase && Directory.Exists(folder))
                        Directory.Delete(folder, false);
                }
                else if (File.Exists(entry) && !dryRun)
                {
                    Overwrite(entry, passes);
                    if (deleteAfterErase)
                        File.Delete(entry);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                success = false;
            }

            if (callback((i + 1) * 100 / entries.Count) == 0)
                return false;
        }
        return success;
    }

    private static void Overwrite(string path, byte[]?[] passes)
    {
        File.SetAttributes(path, FileAttributes.Normal);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
        var length = stream.Length;
        var buffer = new byte[64 * 1024];
        foreach (var pattern in passes)
        {
            stream.Position = 0;
            for (long done = 0; done < length; done += buffer.Length)
            {
                var count = (int)Math.Min(buffer.Length, length - done);
                if (pattern == null)
                    RandomNumberGenerator.Fill(buffer.AsSpan(0, count));
                else
                    for (var b = 0; b < count; b++)
                        buffer[b] = pattern[(int)((done + b) % pattern.Length)];
                stream.Write(buffer, 0, count);
            }
            stream.Flush(true);
        }
    }

    /// <summary>
    /// The pass patterns of the method; null is a pass of random bytes.
    /// </summary>
    private static byte[]?[] GetPasses(ESafeEraseMethode method)
    {
        // Gutmann: 4 random passes, 27 fixed patterns, 4 random passes.
        var fixedPatterns = new List<byte[]>
        {
            new byte[] { 0x55 }, new byte[] { 0xAA },
            new byte[] { 0x92, 0x49, 0x24 }, new byte[] { 0x49, 0x24, 0x92 }, new byte[] { 0x24, 0x92, 0x49 }
        };
        for (var nibble = 0; nibble < 16; nibble++)
            fixedPatterns.Add(new[] { (byte)(nibble * 0x11) });
        fixedPatterns.Add(new byte[] { 0x92, 0x49, 0x24 });
        fixedPatterns.Add(new byte[] { 0x49, 0x24, 0x92 });
        fixedPatterns.Add(new byte[] { 0x24, 0x92, 0x49 });
        fixedPatterns.Add(new byte[] { 0x6D, 0xB6, 0xDB });
        fixedPatterns.Add(new byte[] { 0xB6, 0xDB, 0x6D });
        fixedPatterns.Add(new byte[] { 0xDB, 0x6D, 0xB6 });

        var passes = new List<byte[]?> { null, null, null, null };
        passes.AddRange(fixedPatterns);
        passes.AddRange(new byte[]?[] { null, null, null, null });
        return passes.ToArray();
    }
}
