// Stand-in for the QuariMex Windows service, which is not part of this product's code. It serves
// the service pipe (one JSON line a message) from state in memory and computes what the service
// computes: sharing, transport, readiness, consent records, link codes and quit.
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuariMex.Client;

namespace QuariMex.Service;

public sealed class StandInService
{
    private readonly object gate = new();
    private readonly string pipeName;
    private readonly TimeSpan readyAfter;
    private readonly long started = Stopwatch.GetTimestamp();
    private readonly CancellationTokenSource quit = new();
    private readonly JsonObject state = new()
    {
        ["consentGranted"] = false, ["allowSharing"] = true, ["paused"] = false,
        ["launchOnStartup"] = false, ["awaitingAppOpen"] = false, ["shuttingDown"] = false,
        ["error"] = null, ["bootstrap"] = new JsonObject { ["status"] = "ready" },
        ["linkIssuance"] = new JsonObject
        {
            ["revision"] = 0L, ["allowed"] = true, ["canUse"] = false, ["busy"] = false,
            ["rejected"] = false, ["retryAt"] = null, ["retryAfterMilliseconds"] = 0,
        },
    };
    private long retryUntil;
    private bool quitting;

    /// <summary>The fields of <paramref name="initial"/> replace the defaults.</summary>
    public StandInService(string pipeName = "QuariMex", JsonObject? initial = null, TimeSpan readyAfter = default)
    {
        this.pipeName = pipeName;
        this.readyAfter = readyAfter;
        foreach (var (name, value) in initial ?? [])
            state[name] = value?.DeepClone();
    }

    /// <summary>Serves connections until quit or cancellation.</summary>
    public async Task RunAsync(CancellationToken cancellation = default)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation, quit.Token);
        var connections = new List<Task>();
        try
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try { await pipe.WaitForConnectionAsync(stop.Token); }
                catch { await pipe.DisposeAsync(); throw; }
                connections.RemoveAll(connection => connection.IsCompleted);
                connections.Add(ServeAsync(pipe, stop.Token));
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        await Task.WhenAll(connections);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stop)
    {
        await using var _ = pipe;
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        try
        {
            while (await reader.ReadLineAsync(stop) is { } line)
            {
                await writer.WriteLineAsync(Handle(line).ToJsonString().AsMemory(), stop);
                // The service stops only once the quit reply is written.
                if (quitting) quit.Cancel();
            }
        }
        catch (Exception) { }
    }

    private JsonObject Handle(string line)
    {
        var request = JsonNode.Parse(line)!.AsObject();
        var id = request["id"]!.GetValue<long>();
        var args = request["args"] as JsonObject ?? [];
        lock (gate)
        {
            try
            {
                var command = request["command"]!.GetValue<string>();
                if (command != "get_state" && (Registering || state["bootstrap"]?["status"]?.GetValue<string>() != "ready"))
                    throw new Refusal("not_ready");
                var data = command switch
                {
                    "get_state" => Snapshot(),
                    "set_setting" => SetSetting(args),
                    "pause" or "resume" => Set("paused", command == "pause"),
                    "record_consent" => RecordConsent(args["revision"]?.GetValue<string>()),
                    "refresh_link_code" => RefreshLinkCode(),
                    "quit" => Quit(),
                    _ => throw new Refusal("unknown_command"),
                };
                return new JsonObject { ["id"] = id, ["ok"] = true, ["data"] = data };
            }
            catch (Refusal refusal)
            {
                return new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = refusal.Message };
            }
        }
    }

    private bool Registering => Stopwatch.GetElapsedTime(started) < readyAfter;

    private bool Flag(string name) => state[name]?.GetValue<bool>() == true;

    private JsonObject Snapshot()
    {
        var snapshot = state.DeepClone().AsObject();
        var desired = Flag("consentGranted") && Flag("allowSharing") && !Flag("paused");
        snapshot["desiredSharing"] = desired;
        snapshot["transport"] = desired && !Flag("awaitingAppOpen") && !Flag("shuttingDown") ? "connected" : "stopped";
        if (Registering) snapshot["bootstrap"] = new JsonObject { ["status"] = "registering" };
        var retry = retryUntil - Stopwatch.GetTimestamp();
        snapshot["linkIssuance"]!["retryAfterMilliseconds"] = retry > 0 ? (int)Math.Ceiling(retry * 1000.0 / Stopwatch.Frequency) : 0;
        return snapshot;
    }

    private JsonObject Set(string name, bool value)
    {
        state[name] = value;
        return Snapshot();
    }

    private JsonObject SetSetting(JsonObject args) =>
        args["key"]?.GetValue<string>() is "allowSharing" or "launchOnStartup" && args["value"] is JsonValue value
            && value.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? Set(args["key"]!.GetValue<string>(), value.GetValue<bool>())
            : throw new Refusal("invalid_setting");

    /// <summary>Accepts exactly the client's revision and stamps the current UTC second.</summary>
    private JsonObject RecordConsent(string? revision)
    {
        if (state["error"] is not null || Flag("shuttingDown")) throw new Refusal("consent_unavailable");
        var accepted = revision == LegalDocuments.Revision;
        if (accepted)
        {
            state["consentGranted"] = true;
            state["termsRevision"] = revision;
            state["acceptedAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        }
        var reply = new JsonObject { ["accepted"] = accepted };
        if (!accepted) reply["outcome"] = "failed";
        foreach (var name in new[] { "consentGranted", "termsRevision", "acceptedAt" })
            if (state.ContainsKey(name)) reply[name] = state[name]?.DeepClone();
        return reply;
    }

    /// <summary>A random code for 10 minutes, then a 30-second retry delay.</summary>
    private JsonObject RefreshLinkCode()
    {
        if (retryUntil > Stopwatch.GetTimestamp()) throw new Refusal("link_rate_limited");
        var issuance = state["linkIssuance"]!.AsObject();
        var revision = issuance["revision"]!.GetValue<long>() + 1;
        issuance["revision"] = revision;
        issuance["canUse"] = true;
        retryUntil = Stopwatch.GetTimestamp() + 30 * Stopwatch.Frequency;
        return new JsonObject
        {
            ["code"] = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
            ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(10).ToString("O"),
            ["remainingMilliseconds"] = 600_000, ["refreshSeconds"] = 30,
            ["revision"] = revision, ["warning"] = null,
        };
    }

    private JsonObject Quit()
    {
        state["shuttingDown"] = true;
        quitting = true;
        return Snapshot();
    }

    private sealed class Refusal(string code) : Exception(code);
}
