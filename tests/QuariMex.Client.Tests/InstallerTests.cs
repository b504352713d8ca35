/*
 * Runs InstallerConsent, InstallerStartup and StartupPreference against a RunningService built
 * from optional initial state JSON and an optional startup delay in seconds. Each test checks the
 * outcome the installer helpers report for an accepted or refused consent, a service still
 * starting or absent, and the Start on login setting.
 */
namespace QuariMex.Client.Tests;

public class InstallerTests
{
    [Fact]
    public async Task RecordConsentAcceptsTheServicesRevision()
    {
        await using var service = new RunningService();
        var result = await InstallerConsent.RecordAsync(LegalDocuments.Revision, pipeName: service.Pipe);
        Assert.Equal(ConsentOutcome.Accepted, result.Outcome);
        Assert.True(result.Evidence!.Confirms(LegalDocuments.Revision));
    }

    [Fact]
    public async Task RecordConsentForAnotherRevisionIsNotAccepted()
    {
        await using var service = new RunningService();
        // This revision differs from LegalDocuments.Revision, so it is expected to be NotAccepted.
        // RequestConsumed still holds, because the request was answered.
        var result = await InstallerConsent.RecordAsync("2025-01-01", pipeName: service.Pipe);
        Assert.Equal(ConsentOutcome.NotAccepted, result.Outcome);
        Assert.True(result.RequestConsumed);
    }

    [Fact]
    public async Task RecordConsentWhileTheServiceStartsIsInitializing()
    {
        // A 60-second delay keeps the service starting for the whole test, so no evidence is
        // expected.
        await using var service = new RunningService(readyAfterSeconds: 60);
        var result = await InstallerConsent.RecordAsync(LegalDocuments.Revision, pipeName: service.Pipe);
        Assert.Equal(ConsentOutcome.ServiceInitializing, result.Outcome);
        Assert.Null(result.Evidence);
    }

    [Fact]
    public async Task RecordConsentWithoutServiceIsInitializing()
    {
        // A fresh GUID name means no server listens on this pipe. The 300 ms readiness timeout
        // keeps the wait short, and the result is still ServiceInitializing rather than an
        // exception.
        var result = await InstallerConsent.RecordAsync(LegalDocuments.Revision,
            pipeName: "qm-absent-" + Guid.NewGuid().ToString("N"), readinessTimeout: TimeSpan.FromMilliseconds(300));
        Assert.Equal(ConsentOutcome.ServiceInitializing, result.Outcome);
    }

    [Fact]
    public async Task StartupIsSetAndReadBack()
    {
        await using var service = new RunningService();
        Assert.False(await InstallerStartup.ReadAsync(pipeName: service.Pipe));
        Assert.True(await InstallerStartup.SetAsync(true, pipeName: service.Pipe));
        Assert.True(await InstallerStartup.ReadAsync(pipeName: service.Pipe));
    }

    [Fact]
    public async Task StartupReadIsNullWhileInitializing()
    {
        await using var service = new RunningService(readyAfterSeconds: 60);
        // While the service starts, the startup read gives null instead of throwing.
        Assert.Null(await InstallerStartup.ReadAsync(pipeName: service.Pipe));
    }

    [Fact]
    public async Task AutomaticLaunchFollowsTheStartupSetting()
    {
        await using var service = new RunningService("""{"launchOnStartup":true}""");
        Assert.True(await StartupPreference.ShouldLaunchAsync(pipeName: service.Pipe));
        await using var awaiting = new RunningService("""{"launchOnStartup":true,"awaitingAppOpen":true}""");
        // awaitingAppOpen suppresses the automatic launch even though launchOnStartup is true.
        Assert.False(await StartupPreference.ShouldLaunchAsync(pipeName: awaiting.Pipe));
    }

    [Fact]
    public async Task AutomaticLaunchPollsAnInitializingServiceUntilReady()
    {
        await using var service = new RunningService("""{"launchOnStartup":true}""", readyAfterSeconds: 1.5);
        var started = DateTime.UtcNow;
        Assert.True(await StartupPreference.ShouldLaunchAsync(pipeName: service.Pipe,
            readinessTimeout: TimeSpan.FromSeconds(20)));
        // The 1.4 s floor sits just under the 1.5 s delay. It shows the call polled until the
        // service was ready instead of answering early.
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1.4));
    }
}
