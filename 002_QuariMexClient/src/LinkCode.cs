/*
 * LinkCode holds a link code from the service and counts its remaining time on a monotonic clock
 * from when the request began, capped by the wall-clock expiry. LinkIssuance holds the service's
 * issuance flags and a retry delay counted from receipt. LinkCode.Parse turns bad data into
 * InvalidDataException. LinkIssuance.Parse returns null when the block is missing or not an
 * object, or when revision or retry values fail their checks.
 */
using System.Text.Json;

namespace QuariMex.Client;

/// <summary>Received display data; expiration remains service authority.</summary>
public sealed class LinkCode {
    /// <summary>
    /// Guards expiryElapsed, which Remaining lowers as it reads.
    /// </summary>
    private readonly object gate = new();
    private readonly TimeProvider clock;
    private readonly long requestStarted;
    private readonly long received;
    private readonly TimeSpan refresh;
    /// <summary>
    /// Remaining lifetime measured from requestStarted; it can be lowered but never raised.
    /// </summary>
    private TimeSpan expiryElapsed;
    public string Code { get; }
    public DateTimeOffset ExpiresAt { get; }
    public string LinkingUrl => "https://linking.example/link#code=" + Code;
    public TimeSpan Remaining {
        get {
            lock (gate) {
                // Time is measured from the request start, not from receipt, so transport time
                // counts against the code. requestStarted must be a timestamp from the same clock.
                var elapsed = clock.GetElapsedTime(requestStarted, clock.GetTimestamp());
                // A negative or exhausted elapsed time latches the code to zero for good.
                if (elapsed < TimeSpan.Zero || elapsed >= expiryElapsed) {
                    expiryElapsed = TimeSpan.Zero;
                    return TimeSpan.Zero;
                }
                var remaining = expiryElapsed - elapsed;
                var wall = ExpiresAt - clock.GetUtcNow();
                // When the wall expiry is nearer, it wins and is stored so later reads cannot grow
                // back. For example, 60 s left by the monotonic clock and 40 s by the wall clock
                // returns 40 s and sets expiryElapsed to elapsed plus 40 s.
                if (wall < remaining) {
                    remaining = wall > TimeSpan.Zero ? wall : TimeSpan.Zero;
                    expiryElapsed = elapsed + remaining;
                }
                return remaining;
            }
        }
    }
    public bool IsExpired => Remaining <= TimeSpan.Zero;
    /// <summary>
    /// Measured from when this object was built, not from the request start.
    /// </summary>
    public bool CanRefresh => clock.GetElapsedTime(received) >= refresh;

    private LinkCode(string code, DateTimeOffset expiry, int refreshSeconds,
                      int remainingMilliseconds, long requestStarted, TimeProvider clock) {
        Code = code;
        ExpiresAt = expiry;
        this.clock = clock;
        this.requestStarted = requestStarted;
        received = clock.GetTimestamp();
        expiryElapsed = TimeSpan.FromMilliseconds(remainingMilliseconds);
        refresh = TimeSpan.FromSeconds(refreshSeconds);
    }

    public static LinkCode Parse(JsonElement data, long requestStarted, TimeProvider? clock = null) {
        // Missing fields and wrong value kinds throw InvalidDataException.
        try {
            return new LinkCode(
                data.GetProperty("code").GetString() ?? throw new InvalidDataException("Invalid link code."),
                data.GetProperty("expiresAt").GetDateTimeOffset(),
                data.GetProperty("refreshSeconds").GetInt32(),
                data.GetProperty("remainingMilliseconds").GetInt32(), requestStarted,
                clock ?? TimeProvider.System);
        } catch (Exception exception) when (exception is InvalidOperationException or
            KeyNotFoundException or FormatException) { throw new InvalidDataException("Invalid link code."); }
    }
}

/// <summary>Display-only snapshot of the service's link issuance state.</summary>
public sealed class LinkIssuance {
    private readonly TimeProvider clock;
    private readonly long received;
    private readonly TimeSpan retryDelay;

    public long Revision { get; }

    public bool Allowed { get; }
    public bool ExistingCodeAllowed { get; }
    public bool Busy { get; }
    public bool Rejected { get; }
    public DateTimeOffset? RetryAt { get; }

    /// <summary>
    /// Rounds up: a 1500 ms delay with 200 ms elapsed leaves 1.3 s and gives 2.
    /// </summary>
    public int RetrySeconds =>
        (int)Math.Ceiling(Math.Max(0, (retryDelay - clock.GetElapsedTime(received)).TotalSeconds));
    public bool CanRequest => Allowed && !Busy && !Rejected && RetrySeconds == 0;
    /// <summary>
    /// An existing code stays usable only while the issuance revision equals the code's revision.
    /// </summary>
    public bool CanUse(long revision) =>
        ExistingCodeAllowed && !Busy && !Rejected && Revision == revision;

    private LinkIssuance(long revision, bool allowed, bool existingCodeAllowed, bool busy,
                          bool rejected, DateTimeOffset? retryAt,
                          int retryMilliseconds, TimeProvider clock) {
        Revision = revision;
        Allowed = allowed;
        ExistingCodeAllowed = existingCodeAllowed;
        Busy = busy;
        Rejected = rejected;
        RetryAt = retryAt;
        this.clock = clock;
        received = clock.GetTimestamp();
        retryDelay = TimeSpan.FromMilliseconds(retryMilliseconds);
    }

    /// <summary>
    /// Nothing known: revision 0, nothing allowed and no retry delay.
    /// </summary>
    public static LinkIssuance Unavailable() =>
        new(0, false, false, false, false, null, 0, TimeProvider.System);

    public static LinkIssuance? Parse(JsonElement snapshot, TimeProvider? clock = null) {
        if (!snapshot.TryGetProperty("linkIssuance", out var value) ||
            value.ValueKind != JsonValueKind.Object ||
            !value.GetProperty("revision").TryGetInt64(out var revision) || revision < 0 ||
            !value.GetProperty("retryAfterMilliseconds")
                .TryGetInt32(out var retryAfterMilliseconds) ||
            retryAfterMilliseconds is < 0 or > 900_000) return null;
        var retryAtSnapshot = value.GetProperty("retryAt");
        var retryAt = retryAtSnapshot.ValueKind is JsonValueKind.Null ? (DateTimeOffset?)null :
            retryAtSnapshot.GetDateTimeOffset();
        var allowed = value.GetProperty("allowed").GetBoolean();
        // When canUse is absent, it defaults to allowed.
        var existing = value.TryGetProperty("canUse", out var canUse) ? canUse.GetBoolean() : allowed;
        return new LinkIssuance(revision, allowed, existing,
            value.GetProperty("busy").GetBoolean(), value.GetProperty("rejected").GetBoolean(),
            retryAt, retryAfterMilliseconds, clock ?? TimeProvider.System);
    }
}
