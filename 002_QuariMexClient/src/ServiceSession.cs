using System.Text.Json;

namespace QuariMex.Client;

/// <summary>The desktop app's link to the service: one background loop that keeps a verified
/// connection and reads the state about once a second.</summary>
public sealed class ServiceSession(string pipeName = "QuariMex") : IConsentClient, IAsyncDisposable {
    private readonly CancellationTokenSource stop = new();
    private Task loop = Task.CompletedTask;
    private PipeConnection? connection;

    public event Action<AppState>? Changed;

    public void Start() => loop = RunAsync(stop.Token);

    private async Task RunAsync(CancellationToken cancellation) {
        while (!cancellation.IsCancellationRequested) {
            var current = new PipeConnection(pipeName);
            try {
                await current.ConnectAsync(cancellation, ServiceIdentity.Verify).ConfigureAwait(false);
                connection = current;
                while (true) {
                    await RefreshAsync(current, cancellation).ConfigureAwait(false);
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellation).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
            } catch (Exception) {
                // Any failed connection or reply reports not connected, and the loop connects again.
                Changed?.Invoke(new AppState());
                await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(1), cancellation)).ConfigureAwait(false);
            } finally {
                connection = null;
                await current.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task RefreshAsync(PipeConnection current, CancellationToken cancellation) {
        var snapshot = ServiceSnapshot.Parse(
            await current.RequestAsync("get_state", new { }, cancellation).ConfigureAwait(false));
        var backend = snapshot.Backend;
        // Today is stale once the backend says so or its cutoff has passed.
        var stale = backend?.Freshness == "stale" || backend?.CutoffAt <= DateTimeOffset.UtcNow;
        Changed?.Invoke(new AppState(true, snapshot, backend?.Linked, backend?.Today, backend?.Balance,
            backend?.Rate, stale));
    }

    private PipeConnection Current => connection ?? throw new IOException("Not connected to the service.");

    /// <summary>
    /// Refusals throw ServiceCommandException; the state is read again at once after success.
    /// </summary>
    public async Task ExecuteAsync(string command, object? args) {
        var current = Current;
        await current.RequestAsync(command, args ?? new { }, stop.Token).ConfigureAwait(false);
        await RefreshAsync(current, stop.Token).ConfigureAwait(false);
    }

    public async Task<LinkRefresh> RefreshLinkCodeAsync() {
        var current = Current;
        var started = TimeProvider.System.GetTimestamp();
        var data = await current.RequestAsync("refresh_link_code", new { }, stop.Token).ConfigureAwait(false);
        var code = LinkCode.Parse(data, started);
        try {
            return new LinkRefresh(code, data.GetProperty("revision").GetInt64(),
                data.GetProperty("warning").GetString()!) { Connection = current };
        } catch (Exception exception) when (exception is InvalidOperationException or
            KeyNotFoundException or FormatException) { throw new InvalidDataException("Invalid link code."); }
    }

    /// <summary>
    /// A code is usable only on the connection that requested it.
    /// </summary>
    public bool CanUseLinkCode(LinkRefresh code) => code.Connection is { } issued && issued == connection;

    public Task<ConsentResult> RecordConsentAsync(string termsRevision, CancellationToken cancellation = default) =>
        InstallerConsent.RecordAsync(termsRevision, cancellation, pipeName);

    /// <summary>
    /// True when the service confirms that it is shutting down.
    /// </summary>
    public async Task<bool> QuitAsync() =>
        ServiceSnapshot.Parse(await Current.RequestAsync("quit", new { }, stop.Token).ConfigureAwait(false))
            .ShuttingDown;

    public async ValueTask DisposeAsync() {
        stop.Cancel();
        await loop.ConfigureAwait(false);
    }
}
