using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace QuariMex.Client;

/// <summary>One connection to the service pipe: one line of UTF-8 JSON a message, one request at a
/// time.</summary>
internal sealed class PipeConnection(string pipeName) : IAsyncDisposable {
    private static readonly TimeSpan PipeAdmissionRetryBudget = TimeSpan.FromSeconds(10);
    private readonly long created = Stopwatch.GetTimestamp();
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly NamedPipeClientStream pipe =
        new(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
    private StreamReader? reader;
    private long lastId;

    /// <summary>
    /// What is left of the budget that started with this connection, never below zero.
    /// </summary>
    public TimeSpan RemainingPipeAdmissionRetryBudget {
        get {
            var remaining = PipeAdmissionRetryBudget - Stopwatch.GetElapsedTime(created);
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// The verifier runs right after connecting, before anything is sent.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellation, Action<NamedPipeClientStream> verifier) {
        await pipe.ConnectAsync(cancellation).ConfigureAwait(false);
        verifier(pipe);
        reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
    }

    /// <summary>
    /// Returns the reply's data. A refusal throws ServiceCommandException, or for record_consent
    /// with a consent code ConsentResponseException; a reply timeout throws
    /// OperationCanceledException.
    /// </summary>
    public async Task<JsonElement> RequestAsync(string command, object args,
        CancellationToken cancellation, TimeSpan? replyTimeout = null) {
        if (reader is null) throw new IOException("The pipe is not connected.");
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try {
            var id = ++lastId;
            var line = JsonSerializer.SerializeToUtf8Bytes(new { id, command, args });
            await pipe.WriteAsync(line, cancellation).ConfigureAwait(false);
            await pipe.WriteAsync("\n"u8.ToArray(), cancellation).ConfigureAwait(false);
            await pipe.FlushAsync(cancellation).ConfigureAwait(false);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            if (replyTimeout is { } timeout) wait.CancelAfter(timeout);
            while (true) {
                var text = await reader.ReadLineAsync(wait.Token).ConfigureAwait(false) ??
                    throw new IOException("The service closed the pipe.");
                var reply = ParseReply(text);
                var replyId = reply.GetProperty("id").GetInt64();
                // A lower id answers a request abandoned after its reply timeout.
                if (replyId < id) continue;
                if (replyId > id) throw new ServiceResponseContractException();
                var hasData = reply.TryGetProperty("data", out var data);
                if (reply.GetProperty("ok").GetBoolean())
                    return hasData ? data : throw new ServiceResponseContractException();
                var refusal = new ServiceCommandException(reply.GetProperty("error").GetString()!);
                if (command == "record_consent" && refusal.ConsentFailure is { } outcome)
                    throw new ConsentResponseException(outcome, hasData ? ConsentEvidence.Parse(data) : null);
                throw refusal;
            }
        } finally { gate.Release(); }
    }

    /// <summary>
    /// Anything but an object with a numeric id, a boolean ok and, when ok is false, a string
    /// error breaks the contract.
    /// </summary>
    private static JsonElement ParseReply(string text) {
        try {
            using var document = JsonDocument.Parse(text);
            var reply = document.RootElement.Clone();
            if (reply.ValueKind == JsonValueKind.Object &&
                reply.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out _) &&
                reply.TryGetProperty("ok", out var ok) && ok.ValueKind is JsonValueKind.True or JsonValueKind.False &&
                (ok.GetBoolean() || reply.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String))
                return reply;
        } catch (JsonException) { }
        throw new ServiceResponseContractException();
    }

    public async ValueTask DisposeAsync() {
        reader?.Dispose();
        await pipe.DisposeAsync().ConfigureAwait(false);
    }
}
