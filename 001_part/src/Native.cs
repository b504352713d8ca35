using System.Text.Json;
using QuariMex.Client;

/// <summary>The requester's answer once the desktop app was opened.</summary>
internal enum ConsentResult { Authorized, Declined }

/// <summary>The exchange with the requester over standard input and output, one JSON object a
/// line, and the audit entries on standard error.</summary>
internal static class Native
{
    /// <summary>
    /// The bridge lives in &lt;installRoot&gt;/service/: true when baseDirectory is fully qualified
    /// and its last folder is "service" in any case.
    /// </summary>
    public static bool TryValidateInstallDirectory(string baseDirectory, out string installRoot)
    {
        var folder = Path.TrimEndingDirectorySeparator(baseDirectory);
        installRoot = Path.GetDirectoryName(folder) ?? "";
        return Path.IsPathFullyQualified(baseDirectory) && installRoot.Length > 0 &&
            string.Equals(Path.GetFileName(folder), "service", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the requested terms revision; anything but an object with a valid revision throws
    /// InvalidDataException.
    /// </summary>
    public static async Task<string> ReceiveConsentRequestAsync(CancellationToken cancellation)
    {
        using var request = await ReadAsync(cancellation) ?? throw new InvalidDataException("No consent request.");
        var revision = Field(request, "revision", "Invalid consent request.");
        return revision.ValueKind == JsonValueKind.String && ConsentEvidence.IsValidRevision(revision.GetString())
            ? revision.GetString()!
            : throw new InvalidDataException("Invalid consent request.");
    }

    /// <summary>
    /// Null, or the end of input, leaves the authorization undecided.
    /// </summary>
    public static async Task<bool?> AuthorizeAsync(CancellationToken cancellation)
    {
        using var answer = await ReadAsync(cancellation);
        if (answer is null) return null;
        return Field(answer, "authorized", "Invalid authorization.").ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => throw new InvalidDataException("Invalid authorization."),
        };
    }

    /// <summary>
    /// Reports the status; only after "opened" is the requester's result read.
    /// </summary>
    public static async Task<ConsentResult> ConfirmOpenDesktopAsync(CancellationToken cancellation, string status = "opened")
    {
        await Console.Out.WriteLineAsync(JsonSerializer.Serialize(new { status }));
        await Console.Out.FlushAsync(cancellation);
        if (status != "opened") return ConsentResult.Declined;
        using var answer = await ReadAsync(cancellation) ?? throw new InvalidDataException("Invalid consent result.");
        var result = Field(answer, "result", "Invalid consent result.");
        return (result.ValueKind == JsonValueKind.String ? result.GetString() : null) switch
        {
            "authorized" => ConsentResult.Authorized,
            "declined" => ConsentResult.Declined,
            _ => throw new InvalidDataException("Invalid consent result."),
        };
    }

    public static void WriteAudit(string name, string value) => Console.Error.WriteLine($"{name}: {value}");

    /// <summary>
    /// The named property of a line that must be a JSON object; anything else throws
    /// InvalidDataException with the given message.
    /// </summary>
    private static JsonElement Field(JsonDocument line, string name, string error) =>
        line.RootElement.ValueKind == JsonValueKind.Object && line.RootElement.TryGetProperty(name, out var value)
            ? value
            : throw new InvalidDataException(error);

    /// <summary>
    /// One line of input as JSON, or null at the end of input. The wait ends with the token, so
    /// Ctrl+C reaches the caller while a read is pending.
    /// </summary>
    private static async Task<JsonDocument?> ReadAsync(CancellationToken cancellation)
    {
        var line = await Task.Run(Console.In.ReadLine, CancellationToken.None).WaitAsync(cancellation);
        try { return line is null ? null : JsonDocument.Parse(line); }
        catch (JsonException) { throw new InvalidDataException("Invalid input line."); }
    }
}
