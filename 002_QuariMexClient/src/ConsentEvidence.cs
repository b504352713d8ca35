/*
 * Holds a consent record and parses it strictly from JSON. Every malformed input becomes an
 * InvalidDataException. Confirms is true only for accepted evidence whose revision matches
 * exactly, compared with case.
 */
using System.Text.Json;
using System.Globalization;

namespace QuariMex.Client;

public sealed record ConsentEvidence(
    ConsentEvidenceKind Kind,
    string? TermsRevision = null,
    DateTimeOffset? AcceptedAt = null)
{
    public bool Confirms(string revision) =>
        Kind == ConsentEvidenceKind.Accepted && TermsRevision == revision;

    /// <summary>
    /// Null, empty, or longer than 64 characters fails. Only ASCII letters, digits, underscore,
    /// hyphen and dot are allowed.
    /// </summary>
    public static bool IsValidRevision(string? revision) => revision is { Length: >= 1 and <= 64 }
        && revision.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
            or '_' or '-' or '.');

    public static ConsentEvidence Parse(JsonElement data)
    {
        try
        {
            // Repeated property names are rejected so an ambiguous object cannot pass validation.
            if (data.ValueKind != JsonValueKind.Object
                || data.EnumerateObject().GroupBy(p => p.Name).Any(g => g.Count() != 1))
                throw new InvalidDataException("Invalid consent evidence.");
            // A missing or non-boolean consentGranted throws, and the catch below maps that to
            // InvalidDataException.
            var consentGranted = data.GetProperty("consentGranted").GetBoolean();
            var hasRevision = data.TryGetProperty("termsRevision", out var revision);
            var hasTime = data.TryGetProperty("acceptedAt", out var time);
            // With both fields absent, the result is Missing whatever consentGranted says.
            if (!hasRevision && !hasTime) return new(ConsentEvidenceKind.Missing);
            if (!hasRevision || !hasTime) throw new InvalidDataException();
            // With both fields explicitly null, the result is Unknown when consent was granted and
            // None otherwise.
            if (revision.ValueKind == JsonValueKind.Null && time.ValueKind == JsonValueKind.Null)
                return new(consentGranted ? ConsentEvidenceKind.Unknown : ConsentEvidenceKind.None);
            // Otherwise consent must be granted, the revision valid, and the time exactly second
            // precision with a literal Z: no fractions and no offset.
            if (!consentGranted || revision.ValueKind != JsonValueKind.String
                || time.ValueKind != JsonValueKind.String
                || !IsValidRevision(revision.GetString())
                || !DateTimeOffset.TryParseExact(
                    time.GetString(),
                    "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var utc)) throw new InvalidDataException();
            return new(ConsentEvidenceKind.Accepted, revision.GetString(), utc);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or KeyNotFoundException or FormatException) { throw new InvalidDataException("Invalid consent evidence."); }
    }
}
