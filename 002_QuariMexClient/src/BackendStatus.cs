/*
 * Reads the "appStatus" object of a JSON state into nullable display fields. Each missing or
 * malformed item becomes null or "Unavailable" instead of failing the parse. Parse returns null
 * only when appStatus is absent or is not an object. Message and EarningText turn the parsed
 * error, freshness, earning flag and reason into user-facing text.
 */
using System.Globalization;
using System.Text.Json;

namespace QuariMex.Client;

public sealed record BackendStatus(
    bool? Linked,
    bool? Earning,
    string? Reason,
    TodayDisplay? Today,
    decimal? Balance,
    string? Rate,
    string? Freshness,
    string? Error,
    DateTimeOffset? FetchedAt,
    DateTimeOffset? CutoffAt)
{
    /// <summary>
    /// Nothing known: every field null and freshness "unavailable".
    /// </summary>
    public static BackendStatus Unavailable() =>
        new(null, null, null, null, null, null, "unavailable", null, null, null);

    public static BackendStatus? Parse(JsonElement state)
    {
        if (!state.TryGetProperty("appStatus", out var app)
            || app.ValueKind != JsonValueKind.Object) return null;
        TodayDisplay? today = null;
        // Today is set only when minutes is an integer from 0 to 480, capMinutes is exactly 480,
        // and estimatedAmount is valid money. For example, minutes 500 leaves today null.
        if (app.TryGetProperty("today", out var value)
            && value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty("minutes", out var minutes)
            && minutes.ValueKind == JsonValueKind.Number
            && minutes.TryGetInt32(out var parsedMinutes)
            && parsedMinutes is >= 0 and <= 480
            && value.TryGetProperty("capMinutes", out var cap)
            && cap.ValueKind == JsonValueKind.Number
            && cap.TryGetInt32(out var parsedCap)
            && parsedCap == 480
            && Money(value, "estimatedAmount") is { } estimated) today = new(parsedMinutes, parsedCap, estimated);
        // Balance is null unless "balance" is an object whose "available" value passes Money.
        var balance = app.TryGetProperty("balance", out var amount)
            && amount.ValueKind == JsonValueKind.Object
                ? Money(amount, "available")
                : null;
        string? rate = null;
        if (app.TryGetProperty("tier", out var tierModel)
            && tierModel.ValueKind == JsonValueKind.Object)
        {
            // The country must be exactly two uppercase ASCII letters. For example, "us" or "USA"
            // becomes "Unavailable".
            var country = tierModel.TryGetProperty("country", out var countryValue)
                && countryValue.ValueKind == JsonValueKind.String
                    ? countryValue.GetString() is { Length: 2 } code
                        && code.All(c => c is >= 'A' and <= 'Z')
                            ? code
                            : "Unavailable"
                    : "Unavailable";
            // Only tiers 0 to 3 are kept; anything else shows as "Unavailable".
            var baseTier = tierModel.TryGetProperty("tier", out var tierValue)
                && tierValue.ValueKind == JsonValueKind.Number
                && tierValue.TryGetInt32(out var parsedTier)
                && parsedTier is >= 0 and <= 3
                    ? parsedTier.ToString(CultureInfo.InvariantCulture)
                    : "Unavailable";
            // Rate is built whenever a tier object exists, with invalid parts shown in place
            // rather than dropping the whole string.
            rate = $"Tier {baseTier} · {country} · {AppState.Usd(Money(tierModel, "ratePerMinute"))} / minute";
        }
        // A missing statusFreshness defaults to "unavailable", matching Unavailable().
        return new(
            Bool("linked"),
            Bool("earning"),
            Text("notEarningReason"),
            today,
            balance,
            rate,
            Text("statusFreshness") ?? "unavailable",
            Text("statusError"),
            Time("statusFetchedAt"),
            Time("todayCutoffAt"));

        // Only JSON true or false count, so the string "true" yields null.
        bool? Bool(string name)
        {
            var ok = app.TryGetProperty(name, out var item)
                && item.ValueKind is JsonValueKind.True or JsonValueKind.False;
            return ok ? item.GetBoolean() : null;
        }

        string? Text(string name) => app.TryGetProperty(name, out var item)
            && item.ValueKind == JsonValueKind.String ? item.GetString() : null;

        // A missing or non-string value gives null text, and TryParse fails on it. AssumeUniversal
        // treats a timestamp without an offset as UTC.
        DateTimeOffset? Time(string name) => DateTimeOffset.TryParse(
            Text(name),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var value) ? value : null;
    }

    /// <summary>
    /// Amounts must be JSON strings, not numbers. AllowDecimalPoint alone rejects signs, exponents,
    /// separators and whitespace. For example, "12.50" parses, while "-1" and "1e3" give null.
    /// </summary>
    internal static decimal? Money(JsonElement obj, string name)
    {
        return obj.TryGetProperty(name, out var item)
            && item.ValueKind == JsonValueKind.String
            && decimal.TryParse(
                item.GetString(),
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var parsed)
            && parsed >= 0
                ? parsed
                : null;
    }

    /// <summary>
    /// Order decides the text. Authentication, account and configuration errors win over staleness.
    /// Stale freshness beats the network and unavailable errors. Any other non-current freshness
    /// shows loading. For example, Error "network" with Freshness "stale" gives "out of date". A
    /// current status with an unrecognized error gives an empty string.
    /// </summary>
    public string Message => Error switch
    {
        "authentication" => "This installation could not authenticate. Contact support.",
        "account" => "Your account is unavailable. Contact support.",
        "configuration" => "Status is unavailable. Contact support.",
        _ when Freshness == "stale" => "Status is out of date. Reconnecting…",
        "network" => "Could not refresh status. Retrying…",
        "unavailable" => "Status is temporarily unavailable. Retrying…",
        _ when Freshness != "current" => "Loading account status…",
        _ => ""
    };

    /// <summary>
    /// Earning true wins whatever Reason says. Null or false falls back to Reason, and an unknown
    /// or null reason gets the generic text.
    /// </summary>
    public string EarningText => Earning == true
        ? "Sharing active · earning"
        : Reason switch
        {
            "user_cap_reached" => "8 paid hours reached today; resumes at UTC midnight",
            "connection_cap_reached" => "This connection has reached its daily paid cap",
            "other_device_on_connection" => "Standby: another device is earning on this connection",
            "exit_not_eligible" => "Not earning due to VPN/proxy/unsupported exit",
            "no_recent_minute" => "Connecting…",
            "not_linked" => "Link this device to start earning",
            _ => "Sharing connected · earnings unavailable"
        };
}
