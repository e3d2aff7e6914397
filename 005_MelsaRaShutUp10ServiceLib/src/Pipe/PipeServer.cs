using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using MelsaRa.ShutUp10.Service.Lib.Messaging;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Service.Lib.Pipe;

/// <summary>
/// Server end of one pipe connection: waits for a client, reads one request, sends one answer.
/// On Windows the pipe is a message-mode pipe that every authenticated user may connect to;
/// elsewhere (no pipe ACLs or message mode) a plain byte-mode pipe.
/// </summary>
public sealed class PipeServer : IDisposable
{
    private readonly NamedPipeServerStream _pipe;
    private bool _disposed;

    public PipeServer()
    {
        _pipe = CreatePipe(Config.PipeName);
    }

    private static NamedPipeServerStream CreatePipe(string pipeName)
    {
        if (OperatingSystem.IsWindows())
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, security);
        }

        return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>
    /// Blocks until a client connects and sends its request. Returns null when the client closed
    /// the connection without sending one. Throws OperationCanceledException when ct is cancelled,
    /// IOException on pipe errors or when the request does not arrive in time, and
    /// InvalidDataException on a malformed request.
    /// </summary>
    public RegistryMessageID? ReceiveMessage(CancellationToken ct)
    {
        _pipe.WaitForConnectionAsync(ct).GetAwaiter().GetResult();

        byte[]? frame;
        using (var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            readTimeout.CancelAfter(Config.PipeReadTimeoutMs);
            try
            {
                frame = PipeFraming.ReadFrameAsync(_pipe, readTimeout.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new IOException("The client sent no request in time");
            }
        }

        if (frame == null)
            return null;

        try
        {
            return JsonSerializer.Deserialize<RegistryMessageID>(frame)
                ?? throw new InvalidDataException("Empty request");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Malformed request: " + ex.Message, ex);
        }
    }

    public void SendAnswerToClient(bool answer) => SendAnswer(JsonSerializer.SerializeToUtf8Bytes(answer));

    public void SendStringAnswerToClient(string answer) => SendAnswer(JsonSerializer.SerializeToUtf8Bytes(answer));

    private void SendAnswer(byte[] payload)
    {
        try
        {
            PipeFraming.WriteFrameAsync(_pipe, payload, CancellationToken.None).GetAwaiter().GetResult();
            // Windows drops unread data when the server end closes; wait until the client read it.
            if (OperatingSystem.IsWindows())
                _pipe.WaitForPipeDrain();
        }
        catch (IOException ex)
        {
            // The client went away before reading its answer; nothing else is affected.
            Internals.Log?.Debug("PipeServer: answer could not be delivered: {0}", ex.Message);
        }
    }

    /// <summary>
    /// SID of the connected client's token, or null where it cannot be read (client did not
    /// allow identification, or no Windows tokens on this system).
    /// </summary>
    public SecurityIdentifier? GetImpersonationUserSid()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        SecurityIdentifier? sid = null;
        try
        {
            _pipe.RunAsClient(() =>
            {
                using var identity = WindowsIdentity.GetCurrent(true);
                sid = identity?.User;
            });
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug("PipeServer: client token could not be read: {0}", ex.Message);
        }
        return sid;
    }

    /// <summary>
    /// Account name of the connected client, or null where it cannot be read.
    /// </summary>
    public string? ImpersonationUserName
    {
        get
        {
            try
            {
                return _pipe.GetImpersonationUserName();
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug("PipeServer: client name could not be read: {0}", ex.Message);
                return null;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _pipe.Dispose();
    }
}
