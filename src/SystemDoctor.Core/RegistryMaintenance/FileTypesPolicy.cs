/*
 * Decides which Open With ProgID values under a file extension's class key count as removable
 * orphan entries. IsScope combines the Extension and ProgId name checks with a fixed four-part key
 * path, Validate adds the rule that the value is empty, and Effect builds the text describing the
 * removal.
 */
using System.Text.RegularExpressions;

namespace SystemDoctor.Core.RegistryMaintenance;

public static class FileTypesPolicy
{
    public const string RuleId = "filetypes-openwith-orphan.v1";
    public const string Classes = @"Software\Classes";
    public const string TrustedCategory = "file-types", TrustedTitle = "Orphaned Open With entries";
    /// <summary>
    /// Extensions on this list, matched ignoring case, are never in scope.
    /// </summary>
    private static readonly HashSet<string> Protected = new(".386 .ACM .ADE .ADP .ANI .APP .APPX .APPXBUNDLE .ASA .ASP .ASPX .ASX .BAS .BAT .CDXML .CER .CHM .CMD .COM .CPL .CPX .CRT .CSR .CSV .DER .DLL .DRV .EXE .FOND .FONT .FXP .HLP .HTM .HTML .HTT .ICA .INF .INS .INX .ISP .ITS .KEY .LNK .MAPIMAIL .MCL .MTP .MUI .MSC .MSI .MSIX .MSIXBUNDLE .MSP .NLS .OCX .OLD .OST .OTF .PAC .PDB .PEM .PFM .PFX .PGI .PPK .PS1 .PSC1 .PSD1 .PSM1 .PST .RCTL .RDP .REG .RESTAART .RESTP .RESTPART .REX .RLE .SCF .SCR .SCT .SHB .SHS .SHT .SHTML .SLK .SMM .SOR .SPC .SST .STL .SVG .SYS .TIF .TIFF .TLB .TMP .TPL .TRUST .TTC .TTF .TWD .TXT .TXTF .TXTC .TXTD .TXTR .TXTK .W16 .W32 .WBK .WBMP .WCHART .WDAT .WDL .WFD .WFC .WFP .WFM .WJR .WJT .WMI .WML .WMLC .WMLS .WMLSC .WMLT .WTA .WTC .WTV .XAP .XHT .XHTM .XML .XSL .XSLT .XST .XTP .ZIP .7Z".Split(' '), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The 33-character limit matches the pattern: a dot, one letter or digit, then up to 31
    /// letters, digits, underscores or hyphens.
    /// </summary>
    public static bool Extension(string? name) => name is { Length:<=33 } && Regex.IsMatch(name,@"\A\.[A-Za-z0-9][A-Za-z0-9_-]{0,31}\z") && !Protected.Contains(name);
    /// <summary>
    /// At least one dotted part is required, so "App.Doc.1" passes and "App" fails, and names
    /// beginning with the listed prefixes are refused.
    /// </summary>
    public static bool ProgId(string? name) { if (name is not {Length:<=39} || !Regex.IsMatch(name,@"\A[A-Za-z][A-Za-z0-9]*(\.[A-Za-z0-9]+)+\z")) return false; return !new[]{"SystemFileAssociations","Applications","VirtualStore","Credential"}.Any(p=>name.StartsWith(p,StringComparison.OrdinalIgnoreCase)); }
    public static bool IsScope(RegistryAddress a)
    {
        if(!RegistryRules.AddressValid(a)) return false;
        if(!ProgId(a.ValueName)) return false;
        var parts=a.KeyPath.Split('\\');
        // Only Software\Classes\<ext>\OpenWithProgids qualifies, and any deeper or shallower path
        // fails the length check.
        return parts.Length==4&&parts[0].Equals("Software",StringComparison.OrdinalIgnoreCase)&&parts[1].Equals("Classes",StringComparison.OrdinalIgnoreCase)&&Extension(parts[2])&&parts[3].Equals(@"OpenWithProgids",StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Zero-length data passes whatever its kind, while non-empty data must be a REG_SZ that
    /// decodes to the empty string.
    /// </summary>
    public static void Validate(RegistryValueSnapshot v) { if(!IsScope(v.Address)||v.Data.Length!=0&&(v.Kind!=RegistryValueKind.String||RegistryPolicy.Decode(v).Length!=0)) throw new IOException("The Open With value is not an empty ProgID entry."); }
    public static string Effect(RegistryValueSnapshot v) => "Authorised remove "+v.Address.KeyPath.Split('\\')[2]+" OpenWithProgids value "+v.Address.ValueName+" if empty";
}
