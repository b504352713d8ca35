/*
 * Reads or sets the service's launchOnStartup setting, opening a new verified pipe connection for
 * each call. Both methods trust a get_state snapshot only when it is not initializing, shutting
 * down or in error. ReadAsync returns null for any other snapshot. SetAsync writes the setting and
 * then re-reads it, reporting success only when a healthy snapshot shows the requested value.
 */
using System.IO.Pipes;

namespace QuariMex.Client;

/// <summary>Reads or writes Start on login through the user pipe.</summary>
public static class InstallerStartup {
    public static async Task<bool?> ReadAsync(
        CancellationToken cancellation = default, string pipeName = "QuariMex",
        Action<NamedPipeClientStream>? verifier = null) {
        await using var connection = new PipeConnection(pipeName);
        await connection.ConnectAsync(cancellation, verifier ?? ServiceIdentity.Verify).ConfigureAwait(false);
        return ServiceSnapshot.Parse(
            await connection.RequestAsync("get_state", new { }, cancellation).ConfigureAwait(false)) is
            { Initializing: false, ShuttingDown: false, HasError: false } snapshot
            ? snapshot.LaunchOnStartup : null;
    }

    public static async Task<bool> SetAsync(
        bool enabled, CancellationToken cancellation = default, string pipeName = "QuariMex",
        Action<NamedPipeClientStream>? verifier = null) {
        await using var connection = new PipeConnection(pipeName);
        await connection.ConnectAsync(cancellation, verifier ?? ServiceIdentity.Verify).ConfigureAwait(false);
        // A cancellation the caller did not request, such as the 30 s reply timeout, is swallowed
        // so the re-read below decides the result.
        try {
            await connection.RequestAsync("set_setting",
                new { key = "launchOnStartup", value = enabled }, cancellation,
                TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
        }
        return ServiceSnapshot.Parse(
            await connection.RequestAsync("get_state", new { }, cancellation).ConfigureAwait(false)) is
            { Initializing: false, ShuttingDown: false, HasError: false } snapshot &&
            snapshot.LaunchOnStartup == enabled;
    }
}
