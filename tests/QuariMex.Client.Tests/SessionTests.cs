/*
 * Drives a real ServiceSession against an in-process service over a pipe and checks the states it
 * raises through Changed. NextAsync must subscribe before the action that produces the state, so
 * each test registers its wait first and then starts, pauses, quits or stops the service. The
 * tests cover status text, pausing, link codes tied to one connection, consent onboarding with
 * navigation, and quitting. A fake TimeProvider covers link-code lifetime.
 */
using System.Text.Json;

namespace QuariMex.Client.Tests;

public class SessionTests
{
    private const string Earning = """
        {"consentGranted":true,"termsRevision":"2026-10-07","acceptedAt":"2026-12-01T10:00:00Z",
         "appStatus":{"linked":true,"earning":true,"statusFreshness":"current",
           "today":{"minutes":135,"capMinutes":480,"estimatedAmount":"0.27"}}}
        """;

    /// <summary>The next state the session raises that matches.</summary>
    private static Task<AppState> NextAsync(ServiceSession session, Func<AppState, bool> match)
    {
        // Asynchronous continuations stop the awaiting test from resuming inline on the thread
        // that is still raising Changed.
        var found = new TaskCompletionSource<AppState>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Declared before assignment so the lambda can remove itself once it matches; non-matching
        // states are ignored and the wait goes on.
        Action<AppState>? handler = null;
        handler = state =>
        {
            if (!match(state)) return;
            session.Changed -= handler;
            found.TrySetResult(state);
        };
        session.Changed += handler;
        // The timeout turns a state that never arrives into a failed test instead of a hang.
        return found.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    private static async Task<AppState> StartAsync(ServiceSession session)
    {
        // Subscribing before Start keeps the first connected state from being raised before anyone
        // listens.
        var connected = NextAsync(session, state => state.Connected);
        session.Start();
        return await connected;
    }

    [Fact]
    public async Task StartRaisesTheServicesState()
    {
        await using var service = new RunningService(Earning);
        await using var session = new ServiceSession(service.Pipe);
        var state = await StartAsync(session);
        Assert.Equal("Sharing active · earning", state.Status);
        Assert.Equal("Sharing connected", state.TrayStatus);
        Assert.Equal("Today: $0.27", state.TrayEarnings);
        Assert.True(state.Linked);
    }

    [Fact]
    public async Task PauseTurnsTheStatePaused()
    {
        await using var service = new RunningService(Earning);
        await using var session = new ServiceSession(service.Pipe);
        await StartAsync(session);
        var paused = NextAsync(session, state => state.Service?.Paused == true);
        await session.ExecuteAsync("pause", new { });
        var state = await paused;
        Assert.Equal("Resume", state.PauseLabel);
        Assert.Equal("Paused by you", state.Status);
    }

    [Fact]
    public async Task LinkCodeBelongsToItsConnection()
    {
        // Not under await using, because the test disposes it midway to drop the connection; the
        // restarted instance on the same pipe is disposed instead.
        var service = new RunningService();
        await using var session = new ServiceSession(service.Pipe);
        await StartAsync(session);
        var refresh = await session.RefreshLinkCodeAsync();
        Assert.True(session.CanUseLinkCode(refresh));
        Assert.Equal(1, refresh.Revision);
        Assert.False(refresh.Code.IsExpired);
        // A second refresh right after the first is expected to be refused with the rate-limit
        // code.
        var refused = await Assert.ThrowsAsync<ServiceCommandException>(session.RefreshLinkCodeAsync);
        Assert.Equal("link_rate_limited", refused.Code);

        var lost = NextAsync(session, state => !state.Connected);
        await service.DisposeAsync();
        await lost;
        await using var restarted = new RunningService(pipe: service.Pipe);
        await NextAsync(session, state => state.Connected);
        // After reconnecting, the code from the lost connection must no longer be usable.
        Assert.False(session.CanUseLinkCode(refresh));
    }

    [Fact]
    public async Task OnboardingAgreesThenLinks()
    {
        await using var service = new RunningService("""{"appStatus":{"linked":false,"statusFreshness":"current"}}""");
        await using var session = new ServiceSession(service.Pipe);
        var onboarding = new ConsentOnboarding(session, requirePresentation: true);
        var navigation = new AppNavigation(new MemoryOnboardingProgress());
        var first = await StartAsync(session);
        // Registered before agreeing so that the granted state raised after AgreeAsync is not
        // missed.
        var granted = NextAsync(session, state => state.Service?.ConsentGranted == true);
        onboarding.Update(first);
        navigation.Update(first);
        Assert.Equal(AppScreen.Terms, navigation.Screen);
        // With presentation required and the box not yet checked, agreeing is expected to be
        // blocked.
        Assert.False(onboarding.CanAgree);

        onboarding.CheckedByUser = true;
        await onboarding.AgreeAsync();
        Assert.True(onboarding.Accepted);
        navigation.ShowIntroduction();
        Assert.Equal(AppScreen.Introduction, navigation.Screen);

        var state = await granted;
        onboarding.Update(state);
        navigation.Update(state);
        // Continue leads to Linking only after both objects have seen the granted state, with the
        // service still reporting not linked.
        navigation.Continue();
        Assert.Equal(AppScreen.Linking, navigation.Screen);
    }

    [Fact]
    public async Task OnboardingAsksAgainForNewerTerms()
    {
        // Consent exists but for an older revision while progress is already Complete, so the
        // terms screen is expected again.
        await using var service = new RunningService("""{"consentGranted":true,"termsRevision":"2025-01-01","acceptedAt":"2025-01-01T10:00:00Z"}""");
        await using var session = new ServiceSession(service.Pipe);
        var onboarding = new ConsentOnboarding(session);
        var navigation = new AppNavigation(new MemoryOnboardingProgress(OnboardingStep.Complete));
        var state = await StartAsync(session);
        onboarding.Update(state);
        navigation.Update(state);
        Assert.Equal(AppScreen.Terms, navigation.Screen);
        onboarding.CheckedByUser = true;
        Assert.True(onboarding.CanAgree);
        await onboarding.AgreeAsync();
        Assert.True(onboarding.Accepted);
    }

    [Fact]
    public async Task QuitStopsTheService()
    {
        await using var service = new RunningService();
        await using var session = new ServiceSession(service.Pipe);
        await StartAsync(session);
        var lost = NextAsync(session, state => !state.Connected);
        Assert.True(await session.QuitAsync());
        await lost;
        // Stopped ends only when the service's run task finishes, showing that quit stopped the
        // service and did not just close the pipe.
        await service.Stopped.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Keeps the wall clock and the monotonic timestamp apart so the test can move each one alone.
    /// With a frequency of TicksPerSecond, Ticks counts in TimeSpan ticks.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Wall = new(2026, 12, 13, 9, 0, 0, TimeSpan.Zero);
        public long Ticks;
        public override DateTimeOffset GetUtcNow() => Wall;
        public override long GetTimestamp() => Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    }

    [Fact]
    public void WallClockOnlyShortensLinkCodeLifetime()
    {
        var clock = new Clock();
        var data = JsonDocument.Parse($$"""
            {"code":"ABCD2345","expiresAt":"{{clock.Wall.AddSeconds(40):O}}","remainingMilliseconds":60000,"refreshSeconds":30}
            """).RootElement;
        var code = LinkCode.Parse(data, clock.GetTimestamp(), clock);
        // Remaining is the shorter of the two sources: 40 s to expiresAt against 60000 ms
        // reported.
        Assert.Equal(TimeSpan.FromSeconds(40), code.Remaining);
        // Moving the wall clock back an hour does not lengthen the lifetime. Ten seconds of
        // monotonic ticks leave 40 - 10 = 30 s, and 30 s more reach zero.
        clock.Wall = clock.Wall.AddHours(-1);
        clock.Ticks += TimeSpan.FromSeconds(10).Ticks;
        Assert.Equal(TimeSpan.FromSeconds(30), code.Remaining);
        clock.Ticks += TimeSpan.FromSeconds(30).Ticks;
        Assert.True(code.IsExpired);
        // A code without any expiry fields is refused.
        Assert.Throws<InvalidDataException>(() => LinkCode.Parse(JsonDocument.Parse("""{"code":"ABCD2345"}""").RootElement, 0, clock));
    }
}
