/*
 * Recognises two current-user binary values that hold a dropdown path history, and parses them
 * into a list of paths. Rule checks the address. Validate calls Rule first, then checks the size,
 * decodes the bytes as UTF-16 and rejects anything that is not a short list of printable,
 * non-blank entries.
 */
using System.IO;
using System.Text;

namespace SystemDoctor.Core.RegistryMaintenance;
/// <summary>Typed policy for the bounded 7-Zip Settings dropdown history.</summary>
public static class ApplicationSettingsPolicy
{
    public const string Key = "Software\\7-Zip\\FM", RuleId = "sevenzip-history-settings.v1";
    public const string Category = "application-settings", Title = "7-Zip path history";
    public static string? Rule(RegistryAddress a) => a.Hive == RegistryHiveScope.CurrentUser && Enum.IsDefined(a.View) && a.KeyPath.Equals(Key, StringComparison.OrdinalIgnoreCase) && (a.ValueName.Equals("AddPP", StringComparison.OrdinalIgnoreCase) || a.ValueName.Equals("ExtractPP", StringComparison.OrdinalIgnoreCase)) ? RuleId : null;
    public static string[] Validate(RegistryValueSnapshot value)
    {
        // The length must be even because the data is UTF-16 code units. Two bytes is the smallest
        // allowed size, which is one NUL character.
        if(Rule(value.Address) is null||value.Kind!=RegistryValueKind.Binary||value.Data.Length is < 2 or > 32768||value.Data.Length%2!=0)throw new IOException("Invalid 7-Zip path history.");
        // Decodes little-endian with no byte-order mark, and throws on invalid sequences, so a
        // lone surrogate ends in an IOException rather than a replacement character.
        string text; try{text=new UnicodeEncoding(false,false,true).GetString(value.Data);}catch(DecoderFallbackException ex){throw new IOException("Invalid 7-Zip path history text.",ex);}
        if(!text.EndsWith('\0'))throw new IOException("7-Zip path history is not NUL-terminated.");
        // The final NUL is dropped before splitting, so the text "a\0b\0" yields [a, b]. A doubled
        // NUL produces an empty entry, which is rejected.
        var parts=text[..^1].Split('\0'); if(parts.Length>64||parts.Any(p=>string.IsNullOrWhiteSpace(p)||p.Length>1024||p.Any(char.IsControl)))throw new IOException("Unsafe 7-Zip path history entry.");
        return parts;
    }
}
