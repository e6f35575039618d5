using System.Collections.Generic;
using System.Text.Json;

namespace SystemDoctor.Core.Storage;

public sealed record AppSettings(string Appearance = "System", IReadOnlyList<string> Exclusions = null)
{
    // The saved settings (settings.json in the app data folder); a missing or corrupt file reads as the defaults.
    public static AppSettings Read(string path)
    {
        // An unsupported appearance discards the whole file, not just that field. A JSON "null"
        // document also reads as the defaults.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) is { } read && AppearanceCatalog.IsSupported(read.Appearance) ? read : new(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }
}
