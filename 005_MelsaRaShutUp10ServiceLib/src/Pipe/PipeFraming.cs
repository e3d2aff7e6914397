using System.Buffers.Binary;
using System.IO;

namespace MelsaRa.ShutUp10.Service.Lib.Pipe;

/// <summary>
/// Wire format of both directions: a 4-byte little-endian length followed by that many bytes of
/// UTF-8 JSON. The request is a RegistryMessageID object; the answer is a JSON bool or string.
/// </summary>
internal static class PipeFraming
{
    private const int MaxFrameLength = 64 * 1024 * 1024;

    public static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken ct)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        var frame = new byte[4 + payload.Length];
        header.CopyTo(frame, 0);
        payload.CopyTo(frame, 4);
        // One write per frame, so on a message-mode pipe the frame is one message.
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the peer closed the connection before sending anything.
    /// </summary>
    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (read == 0)
            return null;
        if (read < header.Length)
            throw new InvalidDataException("Incomplete frame header");

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 0 || length > MaxFrameLength)
            throw new InvalidDataException($"Invalid frame length {length}");

        var payload = new byte[length];
        if (await stream.ReadAtLeastAsync(payload, length, throwOnEndOfStream: false, ct).ConfigureAwait(false) < length)
            throw new InvalidDataException("Incomplete frame");
        return payload;
    }
}
