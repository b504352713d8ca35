/*
 * Loads the Terms and Privacy text for the fixed Revision from resources embedded in the client
 * assembly, reading the resource again on every property access.
 */
namespace QuariMex.Client;

/// <summary>Client display copy of the same frozen revision recorded by the
/// service.</summary>
public static class LegalDocuments {
    public const string Revision = "2026-10-07";

    private static string Read(string name) {
        // The resource name combines the document name and Revision; if no such resource exists,
        // InvalidDataException is thrown.
        using var stream = typeof(LegalDocuments).Assembly.GetManifestResourceStream(
            $"QuariMex.Client.Legal.{name}-{Revision}.txt") ??
            throw new InvalidDataException("Packaged legal document missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    public static string Terms => Read("terms");
    public static string Privacy => Read("privacy");
}
