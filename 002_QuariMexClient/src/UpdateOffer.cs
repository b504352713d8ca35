/*
 * Checks an update offer from backend status before it can be shown. Parse accepts only a current
 * appStatus whose update object holds the version and downloadUrl strings and nothing else.
 * IsAllowed then requires both versions to be three-part numbers with the offer strictly newer.
 * The URL must be https, at most 2048 characters, on a listed host, with well-formed percent
 * escapes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuariMex.Client;

/// <summary>Public update facts accepted from local backend status.</summary>
public sealed record UpdateOffer(string Version, string DownloadUrl)
{
    /// <summary>
    /// Hosts are matched exactly and without regard to case, so a subdomain must be listed on its
    /// own.
    /// </summary>
    public static IReadOnlyList<string> ApprovedDownloadHosts { get; } = Array.AsReadOnly(new[]
    {
        "partner-site.example", "quarimex.example", "downloads.quarimex.example"
    });

    /// <summary>
    /// Allows three dot-separated numbers without leading zeros, each at most nine digits, so
    /// System.Version parsing stays within int.
    /// </summary>
    private static readonly Regex VersionPattern = new("\\A(?:0|[1-9][0-9]{0,8})(?:\\.(?:0|[1-9][0-9]{0,8})){2}\\z");
    private static readonly Regex DownloadPattern = new(
        "\\Ahttps://((?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?\\.)+[a-zA-Z](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?)"
        + "(?::443)?(?:[/?][a-zA-Z0-9._~!$&'()*+,;=:@/?%\\-]*)?\\z");
    /// <summary>
    /// Matches a percent sign not followed by two hex digits, or an escape of %00 to %1F or %7F.
    /// </summary>
    private static readonly Regex BadEscape = new("%(?![0-9a-fA-F]{2})|%(?:[01][0-9a-fA-F]|7[fF])");
    private const int MaxDownloadLength = 2048;
    private const string Label = "[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?";
    private const string Tld = "[a-zA-Z](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?";

    /// <summary>
    /// No offer: an empty version and URL, which IsAllowed refuses.
    /// </summary>
    public static UpdateOffer Unavailable() => new("", "");

    public static UpdateOffer? Parse(JsonElement snapshot)
    {
        // Any extra property inside update, or a missing or non-string field, rejects the whole
        // offer.
        if (!snapshot.TryGetProperty("appStatus", out var appStatus) || appStatus.ValueKind != JsonValueKind.Object ||
            !appStatus.TryGetProperty("statusFreshness", out var freshness) || freshness.ValueKind != JsonValueKind.String ||
            freshness.GetString() != "current" ||
            !appStatus.TryGetProperty("update", out var update) || update.ValueKind != JsonValueKind.Object ||
            update.EnumerateObject().Count() != 2 ||
            !update.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String ||
            !update.TryGetProperty("downloadUrl", out var downloadUrl) || downloadUrl.ValueKind != JsonValueKind.String)
            return null;
        return new(version.GetString()!, downloadUrl.GetString()!);
    }

    /// <summary>
    /// Besides matching the pattern, the two listed version strings are never accepted.
    /// </summary>
    private static bool IsPublicVersion(string value) => VersionPattern.IsMatch(value) && value is not ("1.1.260604" or "1.1.261001");

    public bool IsAllowed(string installedVersion, IReadOnlyList<string> hosts)
    {
        // Equal versions fail: offering 1.2.0 to 1.2.0 returns false, while 1.3.0 offered to 1.2.9
        // passes.
        if (!IsPublicVersion(Version) || !IsPublicVersion(installedVersion)
            || System.Version.Parse(Version) <= System.Version.Parse(installedVersion)
            || DownloadUrl.Length > MaxDownloadLength)
            return false;
        if (!DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        var match = DownloadPattern.Match("https://" + DownloadUrl[8..]);
        return match.Success && match.Groups[1].Length <= 253
            && hosts.Contains(match.Groups[1].Value, StringComparer.OrdinalIgnoreCase)
            && !BadEscape.IsMatch(DownloadUrl);
    }
}
