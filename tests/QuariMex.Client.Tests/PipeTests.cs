/*
 * Tests the client's reply handling against a one-instance server pipe with a random name. The
 * server reads one request line, writes the canned replies and disconnects. Each reply becomes a
 * single line, so a multi-line raw string such as State is sent as one JSON message. The client's
 * first request carries id 1, which these replies answer.
 */
using System.IO.Pipes;
using System.Text;

namespace QuariMex.Client.Tests;

/// <summary>The pipe's reply rules, against a peer that answers the first request with set lines.</summary>
public class PipeTests
{
    private const string State = """
        "data":{"consentGranted":false,"allowSharing":true,"paused":false,"launchOnStartup":true,"awaitingAppOpen":false,
        "desiredSharing":false,"transport":"stopped","shuttingDown":false,"error":null,"bootstrap":{"status":"ready"}}
        """;

    private static async Task<T> AnswerAsync<T>(Func<string, Task<T>> call, params string[] replies)
    {
        var pipe = "qm-" + Guid.NewGuid().ToString("N");
        await using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The client call starts before the server waits for a connection. Awaiting it first would
        // block, because the client would have no server to connect to.
        var result = call(pipe);
        await server.WaitForConnectionAsync();
        // The request line is read and discarded. leaveOpen keeps the pipe usable for the replies.
        using (var reader = new StreamReader(server, leaveOpen: true)) await reader.ReadLineAsync();
        await server.WriteAsync(Encoding.UTF8.GetBytes(string.Concat(replies.Select(reply => reply.ReplaceLineEndings("") + "\n"))));
        // Disconnecting ends the stream, so a client still waiting for its id reads end of input
        // and throws IOException.
        server.Disconnect();
        return await result;
    }

    private static Task<bool?> ReadStartupAsync(params string[] replies) =>
        AnswerAsync(pipe => InstallerStartup.ReadAsync(pipeName: pipe), replies);

    [Fact]
    public async Task RepliesToAbandonedRequestsAreSkipped() =>
        Assert.True(await ReadStartupAsync("""{"id":0,"ok":true,"data":{}}""", $$"""{"id":1,"ok":true,{{State}}}"""));

    [Fact]
    public async Task RepliesBreakingTheContractThrowIOException()
    {
        // An id 2 is later than the request, ok without data breaks the contract, and "not json"
        // fails to parse. No reply at all means the pipe closed; each case ends in an IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => ReadStartupAsync($$"""{"id":2,"ok":true,{{State}}}"""));
        await Assert.ThrowsAnyAsync<IOException>(() => ReadStartupAsync("""{"id":1,"ok":true}"""));
        await Assert.ThrowsAnyAsync<IOException>(() => ReadStartupAsync("not json"));
        await Assert.ThrowsAnyAsync<IOException>(() => ReadStartupAsync());
    }

    [Fact]
    public async Task RefusalsCarryTheServiceCode()
    {
        var refused = await Assert.ThrowsAsync<ServiceCommandException>(
            () => ReadStartupAsync("""{"id":1,"ok":false,"error":"not_ready"}"""));
        Assert.Equal("not_ready", refused.Code);
        // A record_consent refusal with a consent code becomes ConsentResponseException inside
        // RequestAsync, carrying the reply's data as evidence. The installer is expected to report
        // ConsentUnavailable, with evidence that confirms the revision and is reconciled.
        var consent = await AnswerAsync(pipe => InstallerConsent.RecordAsync(LegalDocuments.Revision, pipeName: pipe),
            """{"id":1,"ok":false,"error":"consent_unavailable","data":{"consentGranted":true,"termsRevision":"2026-10-07","acceptedAt":"2026-12-01T10:00:00Z"}}""");
        Assert.Equal(ConsentOutcome.ConsentUnavailable, consent.Outcome);
        Assert.True(consent.Evidence!.Confirms(LegalDocuments.Revision));
        Assert.True(consent.Reconciled);
    }

    [Fact]
    public async Task ConsentRepliesWithIncompleteEvidenceAreUnconfirmed()
    {
        // The first reply lacks acceptedAt and the second lacks termsRevision. Either gap is
        // expected to leave the outcome Unconfirmed, even when accepted is true.
        foreach (var data in new[] { """{"accepted":true,"consentGranted":true,"termsRevision":"2026-10-07"}""",
                     """{"accepted":false,"outcome":"failed","consentGranted":true,"acceptedAt":"2026-12-01T10:00:00Z"}""" })
        {
            var result = await AnswerAsync(pipe => InstallerConsent.RecordAsync(LegalDocuments.Revision, pipeName: pipe),
                $$"""{"id":1,"ok":true,"data":{{data}}}""");
            Assert.Equal(ConsentOutcome.Unconfirmed, result.Outcome);
        }
    }
}
