/*
 * Maps a fixed set of per-user registry values from three desktop applications to cleanup rule
 * ids, and decides whether each value points at a target that can be removed. Addresses lists the
 * candidate values for one registry view. Rule maps any address back to a rule id or null. Inspect
 * combines that rule with a caller-supplied probe of the value's target path and the exclusion
 * list to build a RegistryCandidate. Product, ProcessNames and Effect derive labels from the same
 * key comparisons, so the key constants and value-name sets must stay consistent across all of
 * them.
 */
using System.Runtime.CompilerServices;
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.RegistryMaintenance;

public static partial class SoftwarePathsPolicy
{
    public const string Key = @"Software\7-Zip\FM";
    public const string ToolsRule = "software-7zip-tools.v1";
    public const string PanelsRule = "software-7zip-panels.v1";
    public const string HistoryRule = "software-recent-files.v1";
    public const string HyperSnapKey = @"Software\Hyperionics\HyperSnap 9\Recent File List";

    public const string FoxitRoot = @"Software\Foxit Software\Foxit PDF Editor\Continuous\Preferences\History\LastOpen";

    /// <summary>
    /// Any key that matches neither of the other two roots falls back to the last label, even one
    /// that Rule rejects. The trailing backslash means the history root key itself does not match,
    /// only its subkeys.
    /// </summary>
    public static string Product(RegistryAddress a) => a.KeyPath.Equals(HyperSnapKey,
        StringComparison.OrdinalIgnoreCase) ? "HyperSnap 9" : a.KeyPath.StartsWith(FoxitRoot + @"\",
        StringComparison.OrdinalIgnoreCase) ? "Foxit PDF Editor" : "7-Zip";

    /// <summary>
    /// Branches on the label strings from Product, so renaming a label there must be mirrored here.
    /// </summary>
    public static string[] ProcessNames(RegistryAddress a)
        => Product(a) == "HyperSnap 9" ? ["HprSnap"] :
        Product(a) == "Foxit PDF Editor" ? ["FoxitPDFEditor"] : ["7zFM", "7zG"];

    /// <summary>
    /// With privacy off, this yields only the three layout values. With it on, it yields 5 + 20 +
    /// 50 = 75 addresses, all under the current-user hive in the given view.
    /// </summary>
    public static IEnumerable<RegistryAddress> Addresses(RegistryBitness view, bool privacy)
    {
        foreach (var n in Names(privacy)) yield return
            new(RegistryHiveScope.CurrentUser, view, Key, n);

        if (privacy)
        {
            // Image1 through Image20 inclusive, matching the Range(1, 20) check in Rule.
            for (var i = 1; i <= 20; ++i)
            {
                yield return new(RegistryHiveScope.CurrentUser, view, HyperSnapKey, $"Image{i}");
            }

            // Numbered subkeys 0 through 49, matching the Range(0, 50) check in Rule.
            for (var i = 0; i < 50; ++i)
            {
                yield return new(RegistryHiveScope.CurrentUser, view,
                    FoxitRoot + @"\" + i, "FileName");
            }
        }
    }

    public static IReadOnlyList<string> Names(bool privacy) => privacy
        ? ["FlatViewMode", "ListMode", "FolderHistory", "HistoryAllowed",
        "Hide7zExtensions"]
        : ["FlatViewMode", "ListMode", "FolderHistory"];

    public static bool IsRule(string rule) => rule is ToolsRule or PanelsRule or HistoryRule;

    public static string? Rule(RegistryAddress a)
    {
        // An address that fails AddressValid gets no rule, whatever its key.
        if (!RegistryRules.AddressValid(a)) return null;

        if (a.KeyPath.Equals(HyperSnapKey, StringComparison.OrdinalIgnoreCase) &&
            Enumerable.Range(1, 20).Any(i => a.ValueName.Equals($"Image{i}",
                StringComparison.OrdinalIgnoreCase))) return HistoryRule;

        // The exact subkey comparison rejects deeper or out-of-range paths. For example,
        // "LastOpen\3\x" and "LastOpen\50" both start with the root but equal none of the 50
        // subkeys.
        if (a.KeyPath.StartsWith(FoxitRoot + @"\", StringComparison.OrdinalIgnoreCase) &&
            a.ValueName.Equals("FileName", StringComparison.OrdinalIgnoreCase) &&
            Enumerable.Range(0, 50).Any(i => a.KeyPath.Equals($@"{FoxitRoot}\{i}",
                StringComparison.OrdinalIgnoreCase))) return HistoryRule;

        if (!a.KeyPath.Equals(Key, StringComparison.OrdinalIgnoreCase)) return null;

        // Value names match case-insensitively, so "listmode" still yields ToolsRule.
        if (new[] { "FlatViewMode", "ListMode", "FolderHistory" }.Contains(a.ValueName,
            StringComparer.OrdinalIgnoreCase)) return ToolsRule;

        return new[] { "HistoryAllowed", "Hide7zExtensions" }.Contains(a.ValueName,
            StringComparer.OrdinalIgnoreCase) ? PanelsRule : null;
    }

    public static RegistryCandidate Inspect(RegistryValueSnapshot value,
        Func<string, RegistryTargetState> probe,
        IReadOnlyList<string> exclusions)
    {
        var rule = Rule(value.Address);
        // Both ToolsRule and a null rule end up as InvalidReference.
        var purpose = rule is PanelsRule or HistoryRule
            ? RegistryPurpose.Privacy : RegistryPurpose.InvalidReference;
        // When no target path can be extracted, the probe is never called. The candidate is
        // Unknown, not removable, and carries the diagnostic.
        if (!TryTarget(value, out var path, out var diagnostic))
        {
            return new(value, path, RegistryTargetState.Unknown, false, diagnostic)
            { RuleId = rule, Purpose = purpose };
        }

        var state = probe(path);
        var excluded = CleanupPolicy.IsExcluded(path, exclusions);
        // Only a MissingLocal target outside every exclusion is removable. A missing path under an
        // excluded folder is instead reported with OutsideScanTitle.
        var removable = state == RegistryTargetState.MissingLocal && !excluded;
        return new(value, path, state, removable,
            excluded ? RegistryMessages.OutsideScanTitle : removable
                ? Effect(value) : "Safely outside the host")
        { RuleId = rule, Purpose = purpose };
    }

    /// <summary>
    /// The FolderHistory name test is reached only when the rule is neither HistoryRule nor
    /// PanelsRule.
    /// </summary>
    public static string Effect(RegistryValueSnapshot value)
        => Rule(value.Address) == HistoryRule ? Product(value.Address) +
        " shell integration categories are disabled" :
        Rule(value.Address) == PanelsRule ? "Reset directory shown in the product" :
        value.Address.ValueName.Equals("FolderHistory", StringComparison.OrdinalIgnoreCase)
        ? "All remembered navigation entries are removed" : "Application layout preference";
}
