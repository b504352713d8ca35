/*
 * Starts the service task in the constructor and keeps it running until DisposeAsync cancels the
 * token and awaits the task. A test can then start another instance on the same pipe.
 */
using System.Text.Json.Nodes;
using QuariMex.Service;

namespace QuariMex.Client.Tests;

/// <summary>The stand-in service, in-process on a pipe name of the test's own.</summary>
internal sealed class RunningService : IAsyncDisposable
{
    private readonly CancellationTokenSource stop = new();
    private readonly Task run;

    public RunningService(string? state = null, double readyAfterSeconds = 0, string? pipe = null)
    {
        // A random name keeps concurrent tests off each other's pipes, and an explicit pipe lets a
        // restarted instance take over an earlier one.
        Pipe = pipe ?? "qm-" + Guid.NewGuid().ToString("N");
        run = new StandInService(Pipe, state is null ? null : JsonNode.Parse(state)!.AsObject(),
            TimeSpan.FromSeconds(readyAfterSeconds)).RunAsync(stop.Token);
    }

    public string Pipe { get; }

    public Task Stopped => run;

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        await run;
    }
}
