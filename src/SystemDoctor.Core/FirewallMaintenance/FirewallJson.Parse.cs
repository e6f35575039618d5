using System.Text.Json;

namespace SystemDoctor.Core.FirewallMaintenance;

public static partial class FirewallJson
{
    /// <summary>Reads JSON text into dictionaries (ordinal keys, no duplicates), object arrays, strings, longs, booleans and nulls.</summary>
    public static object? Parse(string text)
    {
        // The limit is counted in UTF-16 characters and checked before parsing, so oversized text
        // fails before a document is built.
        if (text.Length > Maximum) throw new InvalidDataException("Firewall JSON exceeds its limit.");
        try
        {
            // Nesting deeper than 16 raises JsonException, which is reported as malformed.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 });
            return Read(document.RootElement);
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException) { throw new InvalidDataException("Firewall JSON is malformed.", e); }
    }
}
