/*
 * Sends record_consent for a revision over the named pipe and reduces the reply to a
 * ConsentResult, returning Unconfirmed whenever the reply does not prove an outcome. Up to three
 * attempts share one reconciliation deadline. Each attempt connects with the service identity
 * verifier, sends the request, and then parses either accepted evidence with an optional delivery
 * status, or a string outcome. Another attempt starts only when a ServiceResponseContractException
 * is caught after sending and the connection still has pipe admission retry budget; every other
 * path returns from the attempt.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace QuariMex.Client;

/// <summary>Best-effort bootstrap request made before the client program runs.</summary>
public static class InstallerConsent {
    public static async Task<ConsentResult> RecordAsync(
        string revision, CancellationToken cancellation = default,
        string pipeName = "QuariMex", Action<NamedPipeClientStream>? verifier = null,
        TimeSpan? readinessTimeout = null, TimeSpan? replyTimeout = null,
        TimeSpan? reconciliationTimeout = null) {
        var reconciliationBudget = reconciliationTimeout ?? TimeSpan.FromSeconds(5);
        // A zero or negative budget falls back to five seconds instead of expiring at once.
        if (reconciliationBudget <= TimeSpan.Zero) reconciliationBudget = TimeSpan.FromSeconds(5);
        // The deadline is fixed once and shared by all attempts: with a 5 s budget and a first
        // attempt that takes 2 s, the second attempt starts with about 3 s left.
        var deadlineStamp = DateTimeOffset.UtcNow.Ticks + reconciliationBudget.Ticks;
        var ambiguous = new ConsentResult(ConsentOutcome.Unconfirmed, null);
        for (var step = 0; step < 3; step++) {
        var remaining = TimeSpan.FromTicks(deadlineStamp - DateTimeOffset.UtcNow.Ticks);
        if (remaining <= TimeSpan.Zero) return ambiguous;
        // The attempt clock exists only when under 30 s remain, which is always true with the
        // default budget. It bounds the connect and, when no replyTimeout is given, the reply
        // wait.
        using var attemptClock = remaining < TimeSpan.FromSeconds(30) ?
            new CancellationTokenSource(remaining) : null;
        PipeConnection? connection = null;
        var sent = false;
        try {
            using var connectTimeout = new CancellationTokenSource(
                readinessTimeout ?? TimeSpan.FromSeconds(30));
            using var connectCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                attemptClock?.Token ?? cancellation, connectTimeout.Token);
            connection = new PipeConnection(pipeName);
            await connection.ConnectAsync(
                connectCancellation.Token, verifier ?? ServiceIdentity.Verify).ConfigureAwait(false);
            // Marks that the request may have reached the service. Failures before this point are
            // reported as ServiceInitializing, and failures after it as Unconfirmed.
            sent = true;
            // With an explicit replyTimeout, only the caller's token is used and RequestAsync
            // applies the timeout; otherwise the caller's token is linked with the attempt clock.
            using var replyCancellation = replyTimeout is null && attemptClock is not null
                ? CancellationTokenSource.CreateLinkedTokenSource(
                    cancellation, attemptClock.Token) : null;
            var cancel = replyCancellation?.Token ?? cancellation;
            var response = await connection.RequestAsync(
                "record_consent", new { revision }, cancel, replyTimeout)
                .ConfigureAwait(false);
            // accepted must be a JSON boolean; a missing value or any other kind is treated as
            // unproven.
            if (!response.TryGetProperty("accepted", out var value) ||
                value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return ambiguous;
            var recorded = value.GetBoolean();
            if (recorded) {
                ConsentEvidence evidence;
                try { evidence = ConsentEvidence.Parse(response); }
                catch (Exception exception) when (exception is InvalidDataException or
                    InvalidOperationException or FormatException or KeyNotFoundException)
                { return ambiguous; }
                // Evidence for a different revision does not confirm this request.
                if (evidence.TermsRevision != revision) return ambiguous;
                var result = new ConsentResult(ConsentOutcome.Accepted, evidence);
                // The delivery status is optional. When present, it must be an object whose only
                // members are resultStatus and verifiedReconProtocolError, each appearing at most
                // once.
                if (response.TryGetProperty("resultDeliveryStatus", out var deliveryStatus)) {
                    if (deliveryStatus.ValueKind != JsonValueKind.Object) return ambiguous;
                    var hasStatus = false;
                    var hasVerifiedError = false;
                    var status = "";
                    var error = "";
                    var hasErrorNull = false;
                    foreach (var property in deliveryStatus.EnumerateObject()) {
                        string text;
                        switch (property.Name) {
                        case "resultStatus":
                            if (hasStatus || property.Value.ValueKind != JsonValueKind.String) return ambiguous;
                            hasStatus = true;
                            status = property.Value.GetString()!;
                            break;
                        case "verifiedReconProtocolError":
                            if (hasVerifiedError) return ambiguous;
                            hasVerifiedError = true;
                            if (property.Value.ValueKind == JsonValueKind.Null) {
                                hasErrorNull = true;
                                break;
                            }
                            if (property.Value.ValueKind != JsonValueKind.String) return ambiguous;
                            text = property.Value.GetString()!;
                            if (string.IsNullOrWhiteSpace(text)) return ambiguous;
                            error = text;
                            break;
                        default:
                            return ambiguous;
                        }
                    }
                    // Passes only with resultStatus "completed" or "reply_timeout" and
                    // verifiedReconProtocolError given as a non-blank string. A missing error sets
                    // both flags false and a null error sets both true, so either case returns
                    // Unconfirmed.
                    if (!hasStatus || status is not ("completed" or "reply_timeout") ||
                        hasVerifiedError == hasErrorNull) return ambiguous;
                    result = new ConsentResult(ConsentOutcome.Accepted, evidence,
                        !hasVerifiedError, error, status);
                }
                return result;
            }
            // On the non-accepted path, outcome must be a string.
            if (!response.TryGetProperty("outcome", out var outcomeValue) ||
                outcomeValue.ValueKind != JsonValueKind.String)
                return ambiguous;
            var current = ConsentEvidence.Parse(response);
            // An explicit requestConsumed flag wins. Otherwise the request counts as consumed for
            // every outcome except unavailable, caller_not_allowed and service_unavailable; for
            // example, "failed" without the flag gives true.
            var consumed = response.Bool("requestConsumed", out var consumedValue)
                ? consumedValue : outcomeValue.GetString() is not ("unavailable"
                    or "caller_not_allowed" or "service_unavailable");
            // failed or cancelled still yields Accepted when the current evidence already shows
            // acceptance of this revision. Unknown outcome strings map to Rejected.
            return outcomeValue.GetString() switch {
                "failed" or "cancelled" when current.Kind == ConsentEvidenceKind.Accepted &&
                    current.TermsRevision == revision => new ConsentResult(ConsentOutcome.Accepted, current,
                        RequestConsumed: consumed),
                "failed" or "cancelled" => new ConsentResult(ConsentOutcome.NotAccepted, current,
                    RequestConsumed: consumed),
                "unavailable" => new ConsentResult(ConsentOutcome.ConsentUnavailable, current,
                    RequestConsumed: consumed),
                "unauthorized" or "caller_not_allowed" =>
                    new ConsentResult(
                    ConsentOutcome.CallerNotAllowed, current, RequestConsumed: consumed),
                "service_unavailable" => new ConsentResult(ConsentOutcome.ServiceUnavailable, current,
                    RequestConsumed: consumed),
                _ => new ConsentResult(ConsentOutcome.Rejected, current, RequestConsumed: consumed),
            };
        } catch (ConsentResponseException exception) {
            return new(exception.Outcome, exception.Evidence,
                exception.ResultRespondedWhenServiceUnavailable);
        } catch (Exception exception) when (
            exception is TimeoutException or OperationCanceledException or IOException or
                InvalidDataException ||
            (connection is not null && exception is UnauthorizedAccessException))
        {
            // The service was never reached, so no evidence is returned.
            if (!sent) return new ConsentResult(ConsentOutcome.ServiceInitializing, null, false);
            // Cancellation by the caller or by the deadline ends the attempts without a retry.
            if (cancellation.IsCancellationRequested || attemptClock?.IsCancellationRequested == true)
                return ambiguous;
            if (connection is not null && exception is ServiceResponseContractException &&
                connection.RemainingPipeAdmissionRetryBudget > TimeSpan.Zero)
                continue;
            return ambiguous;
        } finally {
            // Dispose errors are swallowed so they cannot replace the result already chosen.
            if (connection is not null)
                try { await connection.DisposeAsync().ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or
                    ObjectDisposedException or OperationCanceledException) { }
        }
        }
        // Reached only after all three attempts have continued.
        return ambiguous;
    }
}
