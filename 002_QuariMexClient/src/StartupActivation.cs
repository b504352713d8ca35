namespace QuariMex.Client;

/// <summary>Prevents the service's first status or a background wait from overriding an explicit launch.</summary>
public sealed class StartupActivation
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting the manual signal never runs inline
    /// inside the RequestManual caller.
    /// </summary>
    private readonly TaskCompletionSource manual = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool statusDecided;

    public bool ManualRequested => manual.Task.IsCompleted;

    public void RequestManual() => manual.TrySetResult();

    /// <summary>A launch that already found the service connected decides from its first accepted status read.</summary>
    public bool ShouldOpenForStatus(AppState state)
    {
        // Only a current backend that reports Linked decides, and only once. A later status never
        // reopens the app, and a manual request makes this check moot.
        if (statusDecided || ManualRequested || !state.Connected || state.Service?.Backend is not { Freshness: "current", Linked: { } linked })
            return false;
        statusDecided = true;
        return !linked;
    }

    public async Task<bool> WaitAsync(Func<CancellationToken, Task<bool>> preflight, CancellationToken cancellation = default)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var check = preflight(stop.Token);
        try
        {
            // The outer WaitAsync ends the wait on cancellation even when neither task finishes.
            await Task.WhenAny(check, manual.Task).WaitAsync(cancellation);
            cancellation.ThrowIfCancellationRequested();
            // A manual request wins even if the preflight also completed.
            return ManualRequested || await check;
        }
        finally
        {
            // The abandoned preflight is cancelled and its fault observed, so it never surfaces as
            // an unobserved task exception.
            stop.Cancel();
            _ = ObserveAsync(check);
        }
    }

    private static async Task ObserveAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (Exception) { }
    }
}
