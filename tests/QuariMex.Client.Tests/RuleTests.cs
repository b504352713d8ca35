/*
 * Checks the client's pure rules without any pipe or service: parsing a service snapshot and
 * consent evidence, the update-offer version and host check, and the status and tray text chosen
 * from an AppState. Snapshot is a JSON template whose CAP and BALANCE tokens Parse fills in, so
 * one document yields both the accepted and the refused variants. State wraps a parsed snapshot
 * into an AppState for the text checks.
 */
using System.Text.Json;

namespace QuariMex.Client.Tests;

public class RuleTests
{
    /// <summary>
    /// CAP and BALANCE make this invalid JSON until Parse replaces them. BALANCE is inserted
    /// verbatim, so a quoted argument becomes a JSON string and an unquoted one a JSON number.
    /// </summary>
    private const string Snapshot = """
        {"consentGranted":true,"termsRevision":"2026-10-07","acceptedAt":"2026-12-01T10:00:00Z",
         "allowSharing":true,"paused":false,"launchOnStartup":false,"awaitingAppOpen":false,
         "desiredSharing":true,"transport":"connected","shuttingDown":false,"error":null,
         "bootstrap":{"status":"ready"},
         "appStatus":{"linked":true,"earning":true,"notEarningReason":null,
           "today":{"minutes":135,"capMinutes":CAP,"estimatedAmount":"0.27"},"balance":{"available":BALANCE},
           "tier":{"country":"DE","tier":1,"ratePerMinute":"0.002"},"statusFreshness":"current","statusError":null,
           "update":{"version":"1.2.0","downloadUrl":"https://downloads.quarimex.example/QuariMex-1.2.0.msi"}},
         "linkIssuance":{"revision":3,"allowed":true,"canUse":true,"busy":false,"rejected":false,"retryAt":null,"retryAfterMilliseconds":0}}
        """;

    /// <summary>
    /// The defaults, cap 480 and the balance as the JSON string "12.50", are the shape the first
    /// test expects to read back in full.
    /// </summary>
    private static ServiceSnapshot Parse(int cap = 480, string balance = "\"12.50\"") =>
        ServiceSnapshot.Parse(JsonDocument.Parse(Snapshot.Replace("CAP", cap.ToString()).Replace("BALANCE", balance)).RootElement);

    [Fact]
    public void SnapshotReadsBackendStatus()
    {
        var snapshot = Parse();
        Assert.Equal(new TodayDisplay(135, 480, 0.27m), snapshot.Backend.Today);
        Assert.Equal(12.50m, snapshot.Backend.Balance);
        // The expected rate text joins the tier number, the country and the ratePerMinute string,
        // with a dollar sign in front of the rate.
        Assert.Equal("Tier 1 · DE · $0.002 / minute", snapshot.Backend.Rate);
        Assert.True(snapshot.Consent.Confirms("2026-10-07"));
        Assert.Equal(3, snapshot.LinkIssuance.Revision);
        Assert.Equal("1.2.0", snapshot.Update.Version);
        Assert.False(snapshot.Initializing);
    }

    [Fact]
    public void SnapshotDropsTodayWithAnotherCapAndNumericAmounts()
    {
        // The same minutes and amount with a cap of 600 instead of 480 are expected to drop Today.
        // An unquoted 12.50 is expected to drop Balance, so amounts are read only from JSON
        // strings.
        var snapshot = Parse(cap: 600, balance: "12.50");
        Assert.Null(snapshot.Backend.Today);
        Assert.Null(snapshot.Backend.Balance);
    }

    private static ConsentEvidence Evidence(string json) => ConsentEvidence.Parse(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void ConsentEvidenceKinds()
    {
        // The kind depends on which keys are present: only consentGranted false gives Missing,
        // while null termsRevision and acceptedAt give None. A grant with null fields gives
        // Unknown rather than an error.
        Assert.Equal(ConsentEvidenceKind.Missing, Evidence("""{"consentGranted":false}""").Kind);
        Assert.Equal(ConsentEvidenceKind.None, Evidence("""{"consentGranted":false,"termsRevision":null,"acceptedAt":null}""").Kind);
        Assert.Equal(ConsentEvidenceKind.Unknown, Evidence("""{"consentGranted":true,"termsRevision":null,"acceptedAt":null}""").Kind);
        var accepted = Evidence("""{"consentGranted":true,"termsRevision":"2026-10-07","acceptedAt":"2026-12-01T10:00:00Z"}""");
        Assert.Equal(new ConsentEvidence(ConsentEvidenceKind.Accepted, "2026-10-07",
            new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero)), accepted);
    }

    /// <summary>
    /// Each case must throw rather than get a kind: a grant without acceptedAt, a non-UTC offset, a
    /// revision and time without the grant, a duplicated key, and no consentGranted at all.
    /// </summary>
    [Theory]
    [InlineData("""{"consentGranted":true,"termsRevision":"2026-10-07"}""")]
    [InlineData("""{"consentGranted":true,"termsRevision":"2026-10-07","acceptedAt":"2026-12-01T10:00:00+01:00"}""")]
    [InlineData("""{"consentGranted":false,"termsRevision":"2026-10-07","acceptedAt":"2026-12-01T10:00:00Z"}""")]
    [InlineData("""{"consentGranted":true,"consentGranted":true}""")]
    [InlineData("""{"termsRevision":null,"acceptedAt":null}""")]
    public void MalformedConsentEvidenceIsRefused(string json) =>
        Assert.Throws<InvalidDataException>(() => Evidence(json));

    /// <summary>
    /// Against installed 1.9.3, 1.10.0 passes because the parts compare as numbers (10 &gt; 9),
    /// 1.1.0 is older, and the leading zero in 01.10.0 is refused. Only the approved host on
    /// default port 443 passes; another host, port 8443, an escaped control character or a broken
    /// percent escape in the path are refused.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "https://downloads.quarimex.example/a.msi", true)]
    [InlineData("1.1.0", "https://downloads.quarimex.example/a.msi", false)]
    [InlineData("1.10.0", "https://downloads.quarimex.example:443/a.msi", true)]
    [InlineData("1.10.0", "https://downloads.quarimex.example:8443/a.msi", false)]
    [InlineData("1.10.0", "https://elsewhere.example/a.msi", false)]
    [InlineData("1.10.0", "https://downloads.quarimex.example/a%0a.msi", false)]
    [InlineData("1.10.0", "https://downloads.quarimex.example/a%2.msi", false)]
    [InlineData("01.10.0", "https://downloads.quarimex.example/a.msi", false)]
    public void UpdateOfferNeedsNewerVersionAndApprovedUrl(string version, string url, bool allowed) =>
        Assert.Equal(allowed, new UpdateOffer(version, url).IsAllowed("1.9.3", UpdateOffer.ApprovedDownloadHosts));

    /// <summary>
    /// The snapshot defaults to the earning one from Parse, while today and stale are passed
    /// separately from it.
    /// </summary>
    private static AppState State(ServiceSnapshot? service = null, bool stale = false, TodayDisplay? today = null) =>
        new(true, service ?? Parse(), null, today, null, null, stale);

    [Fact]
    public void StatusArms()
    {
        // A default AppState has no service snapshot, which must read as unavailable and
        // reconnecting.
        Assert.Equal("Service unavailable · reconnecting…", new AppState().Status);
        // Precedence traced by these cases: an error outranks a pause, and a pause outranks
        // earning. Stale freshness turns earning into earnings unavailable, and a transport other
        // than connected reads as Connecting.
        Assert.Equal("Service needs attention", State(Parse() with { HasError = true, Paused = true }).Status);
        Assert.Equal("Paused by you", State(Parse() with { Paused = true }).Status);
        Assert.Equal("Sharing active · earning", State().Status);
        Assert.Equal("Sharing connected · earnings unavailable",
            State(Parse() with { Backend = Parse().Backend with { Freshness = "stale" } }).Status);
        Assert.Equal("Connecting…", State(Parse() with { Transport = "stopped" }).Status);
    }

    [Fact]
    public void TrayEarningsArms()
    {
        Assert.Equal("Today: unavailable", new AppState().TrayEarnings);
        // Stale outranks a present today value, so no amount is shown.
        Assert.Equal("Today: unavailable (stale)", State(stale: true, today: new(1, 480, 1)).TrayEarnings);
        Assert.Equal("Today: $0.27", State(today: new(135, 480, 0.27m)).TrayEarnings);
        // The snapshot's own Today is ignored here; only the separate today argument feeds this
        // text, so leaving it null gives unavailable.
        Assert.Equal("Today: unavailable", State().TrayEarnings);
    }
}
