using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using MelsaRa.ShutUp10.Service.Lib.Messaging;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Service.Lib.Pipe;

/// <summary>
/// Client end of the service pipe. The service answers one request per connection, so each
/// request opens its own connection.
/// </summary>
public sealed class PipeClient : IDisposable
{
    private const int MaxAttempts = 3;
    private readonly int _connectTimeoutMs;
    private NamedPipeClientStream? _pipe;

    public PipeClient() : this(Config.PipeConnectTimeoutMs)
    {
    }

    public PipeClient(int connectTimeoutMs)
    {
        _connectTimeoutMs = connectTimeoutMs;
    }

    /// <summary>
    /// Sends a request that the service answers with a bool. Null when the service could not be
    /// reached or answered with something else.
    /// </summary>
    public bool? SendMessage(RegistryMessageID message) => SendRequest(message) as bool?;

    /// <summary>
    /// Sends a request and returns the answer: a bool, a string, or null when the service could
    /// not be reached or the connection broke.
    /// </summary>
    public object? SendRequest(RegistryMessageID message)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return Exchange(message);
            }
            catch (IOException ex) when (attempt < MaxAttempts)
            {
                // Without pipe instances (non-Windows) a connection can land on the listener the
                // server is just closing after its previous answer; it is dropped unanswered and
                // unprocessed, so it is made again.
                Internals.Log?.Debug("PipeClient: {0} dropped ({1}), retrying", message.Action, ex.Message);
                Thread.Sleep(50 * attempt);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or TimeoutException or OperationCanceledException or UnauthorizedAccessException or JsonException)
            {
                Internals.Log?.Debug("PipeClient: {0} failed: {1}", message.Action, ex.Message);
                return null;
            }
            finally
            {
                _pipe?.Dispose();
                _pipe = null;
            }
        }
    }

    private object? Exchange(RegistryMessageID message)
    {
        // Identification lets the service read the caller's account, which it needs for
        // per-user settings; it does not let the service act as the caller.
        _pipe = new NamedPipeClientStream(".", Config.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        _pipe.Connect(_connectTimeoutMs);

        using var timeout = new CancellationTokenSource(Config.PipeAnswerTimeoutMs);
        PipeFraming.WriteFrameAsync(_pipe, JsonSerializer.SerializeToUtf8Bytes(message), timeout.Token).GetAwaiter().GetResult();
        var frame = PipeFraming.ReadFrameAsync(_pipe, timeout.Token).GetAwaiter().GetResult()
            ?? throw new EndOfStreamException("The service closed the connection without an answer");

        using var answer = JsonDocument.Parse(frame);
        return answer.RootElement.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => answer.RootElement.GetString(),
            _ => throw new InvalidDataException("Unexpected answer " + answer.RootElement.ValueKind)
        };
    }

    public void Dispose()
    {
        _pipe?.Dispose();
        _pipe = null;
    }
}
