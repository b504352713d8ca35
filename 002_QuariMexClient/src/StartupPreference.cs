/*
 * Decides at logon whether the local app should open by polling the service's state over a named
 * pipe until a time budget runs out. ShouldLaunchAsync connects with an identity check and sends
 * get_state. It keeps retrying while the service is still initializing or the connection fails in
 * a transient way. A malformed reply ends the wait with false. AllowsAutomaticLaunch turns a
 * settled snapshot into the answer.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace QuariMex.Client;

/// <summary>Decides whether automatic logon startup should show the local app, without launching a second service.</summary>
public static class StartupPreference
{
    /// <summary>Startup stays quiet unless the service reports a completed, startup-launch choice.</summary>
    public static bool AllowsAutomaticLaunch(ServiceSnapshot state) =>
        state.LaunchOnStartup && !state.AwaitingAppOpen && !state.Initializing && !state.ShuttingDown && !state.HasError;

    /// <summary>Waits for the trusted local service while startup runs; no service seizure persists a logon choice.</summary>
    public static async Task<bool> ShouldLaunchAsync(
        CancellationToken cancellation = default,
        string pipeName = "QuariMex",
        Action<NamedPipeClientStream>? verifier = null,
        TimeSpan? readinessTimeout = null)
    {
        // The two-minute default covers connecting, requesting and retry delays together, not each
        // attempt on its own.
        var budget = readinessTimeout ?? TimeSpan.FromMinutes(2);
        var started = Stopwatch.GetTimestamp();
        while (Stopwatch.GetElapsedTime(started) < budget)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            var remaining = budget - Stopwatch.GetElapsedTime(started);
            if (remaining <= TimeSpan.Zero) break;
            // Each attempt gets a linked token that fires at the overall deadline, so a hung
            // connect or request cannot outlast the budget.
            deadline.CancelAfter(remaining);
            try
            {
                await using var pipe = new PipeConnection(pipeName);
                await pipe.ConnectAsync(deadline.Token, verifier ?? ServiceIdentity.Verify).ConfigureAwait(false);
                var state = ServiceSnapshot.Parse(await pipe.RequestAsync("get_state", new { }, deadline.Token).ConfigureAwait(false));
                // An initializing snapshot is no decision yet, so the loop retries instead of
                // returning false.
                if (!state.Initializing) return AllowsAutomaticLaunch(state);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
            {
                // Unreadable or unexpected reply content is final: no launch and no further retry.
                return false;
            }
            catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception or ServiceCommandException) { }

            // A deadline-triggered cancellation lands in the retry catch above and then breaks
            // here, so the method returns false instead of throwing.
            remaining = budget - Stopwatch.GetElapsedTime(started);
            if (remaining <= TimeSpan.Zero) break;
            // Waits 500 ms between attempts, cut to the time left; with 300 ms remaining it waits
            // 300 ms.
            await Task.Delay(remaining < TimeSpan.FromMilliseconds(500) ? remaining : TimeSpan.FromMilliseconds(500), cancellation)
                .ConfigureAwait(false);
        }
        return false;
    }
}
