/*
 * Maps per-user registry locations to cleanup rule ids and rule ids to display categories, and
 * checks single values and grouped key snapshots before removal. Rule asks each policy in turn
 * which rule claims an address. ValidateValue then requires the value's address to resolve to that
 * same rule before running the rule's own checks. Category and CategoryName turn a candidate into
 * a Catalog entry, so every id Category can return must appear in Catalog. GroupPaths,
 * GroupCandidate and EmptyMatches serve rules that act on whole keys rather than on single values.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public static partial class RegistryRules
{
    public const string MuiRule = "mui.v1";
    public const string CompatRule = "compat-history.v1";
    public const string RunMruRule = "run-mru.v1";
    public const string TypedUrlsRule = "typed-urls.v1";
    public const string MuiKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
    public const string CompatKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store";
    public const string RunMruKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU";
    public const string TypedUrlsKey = @"Software\Microsoft\Internet Explorer\TypedURLs";
    public const string TypedUrlsTimeKey = @"Software\Microsoft\Internet Explorer\TypedURLsTime";
    static RegistryRules()
    {
        RegistryCategory[] groups =
        [
            new("name-orders", "Previously moved items", true), new("updates", "Completed updates", true),
            new("old-file", "Older document and file history", true), new(FileTypesPolicy.TrustedCategory, FileTypesPolicy.TrustedTitle, true),
            new("network-cache", "Cached network data", true), new("default-save-places", "Default save and open places", false),
            new("resources", "Program resource paths", true), new("special-folders", "User folder locations", false),
            new("trace-history", "Recent history", true), new("device-counters", "Device setup counters", true),
            new("recent-folders", "Recently opened folders and files", true), new("startup", "Startup entries", true),
            new("icon-cache", "Rebuildable icon references", true), new("clipboard", "Clipboard formats", true),
            new(ApplicationSettingsPolicy.Category, ApplicationSettingsPolicy.Title, true), new("softwarepaths", "Software path registrations", true),
            new("recently-executed-names", "Recently executed names", true), new("network-attempts", "Previous remote connection attempts", true)
        ];
        // Wrapping the array in a read-only view keeps callers from changing the catalog after it
        // is built.
        Catalog = Array.AsReadOnly(groups);
    }
    public static IReadOnlyList<RegistryCategory> Catalog { get; }
    /// <summary>
    /// Recent-history rules are tested before the switch, so they land in "trace-history" whatever
    /// their id. Any id no arm matches, including a null RuleId, falls back on the key path: the
    /// Run key gives "startup" and anything else gives "old-file".
    /// </summary>
    public static string Category(RegistryCandidate item) => RecentHistoryPolicy.IsRule(item.RuleId) ? "trace-history" : item.RuleId switch
    {
        "new-devices.v1" or "device-stage-counter.v1" => "device-counters",
        "known-folder-override.v1" or "backup-location.v1" => "special-folders",
        ApplicationSettingsPolicy.RuleId => ApplicationSettingsPolicy.Category,
        FileTypesPolicy.RuleId => FileTypesPolicy.TrustedCategory,
        SoftwarePathsPolicy.ToolsRule or SoftwarePathsPolicy.PanelsRule or SoftwarePathsPolicy.HistoryRule => "softwarepaths",
        RegistryResourcePolicy.FontsRule or "registry-resource.v1" => "resources",
        "sfa-namespace.v1" => "name-orders",
        "remote-access.v1" or "rdp-session.v1" => "network-attempts",
        RegistryResourcePolicy.SoundRule => "icon-cache",
        "sysprep-version.v1" or "pending.v1" or "upgrade-flags.v1" => "updates",
        "legacy-cache.v1" or "wininet-cache.v1" => "network-cache",
        "clipboard.v1" or "user-image.v1" => "clipboard",
        CompatRule => "old-file",
        MuiRule => "recently-executed-names",
        RunMruRule or TypedUrlsRule => "trace-history",
        _ => item.Original.Address.KeyPath.Equals(@"Software\Microsoft\Windows\CurrentVersion\Run", StringComparison.OrdinalIgnoreCase) ? "startup" : "old-file"
    };
    /// <summary>
    /// Single throws unless exactly one catalog entry carries the id that Category returns.
    /// </summary>
    public static string CategoryName(RegistryCandidate item) => Catalog.Single(c => c.Id == Category(item)).Name;
    /// <summary>
    /// The first non-null answer wins, so the order of the policies decides which rule claims an
    /// address. The MUI and compatibility keys are compared on key path only and
    /// case-insensitively, so every value under them gets that rule. RunMruRule and TypedUrlsRule
    /// are never returned here; they reach candidates only through groups.
    /// </summary>
    public static string? Rule(RegistryAddress address) => ApplicationSettingsPolicy.Rule(address) ??
        RegistryResourcePolicy.Rule(address) ??
        (FileTypesPolicy.IsScope(address) ? FileTypesPolicy.RuleId :
         SoftwarePathsPolicy.Rule(address) ??
         (string.Equals(address.KeyPath, MuiKey, StringComparison.OrdinalIgnoreCase) ? MuiRule :
          string.Equals(address.KeyPath, CompatKey, StringComparison.OrdinalIgnoreCase) ? CompatRule : null));
    public static bool IsExpanded(RegistryCandidate item) => item.RuleId is not null || item.Group is not null;
    /// <summary>
    /// Removal needs CanRemove plus either a missing or orphaned target, or a privacy purpose
    /// regardless of state.
    /// </summary>
    public static bool Eligible(RegistryCandidate item) => item.CanRemove &&
        (item.State is RegistryTargetState.MissingLocal or RegistryTargetState.OrphanedRegistration || item.Purpose == RegistryPurpose.Privacy);
    /// <summary>
    /// The pattern also rejects a null address, a null value name and a null key path. Only the
    /// current-user hive passes, value names may be at most 16,383 characters and key paths at most
    /// 4,096, and neither may hold a NUL.
    /// </summary>
    public static bool AddressValid(RegistryAddress a) => a is { Hive: RegistryHiveScope.CurrentUser } && Enum.IsDefined(a.View) &&
        a.ValueName is { Length: <= 16_383 } && !a.ValueName.Contains('\0') && a.KeyPath is { Length: <= 4096, } && !a.KeyPath.Contains('\0');
    /// <summary>
    /// Generic limits run first: data of at most 65,536 bytes, a native path of at most 4,096
    /// characters, and an address that Rule maps to exactly the rule given. Rule-specific checks
    /// follow. Any failure throws IOException, and a valid value returns normally.
    /// </summary>
    public static void ValidateValue(RegistryValueSnapshot value, string rule)
    {
        if (value is null || !AddressValid(value.Address) || value.Data is null || value.Data.Length > 65_536 ||
            string.IsNullOrWhiteSpace(value.NativeKeyPath) || value.NativeKeyPath.Length > 4096 ||
            Rule(value.Address) != rule) throw new IOException(RegistryMessages.ValueInvalid);
        if (rule == ApplicationSettingsPolicy.RuleId) ApplicationSettingsPolicy.Validate(value);
        else if (rule == RegistryResourcePolicy.FontsRule || rule == RegistryResourcePolicy.SoundRule) RegistryResourcePolicy.Target(value, rule);
        else if (rule == FileTypesPolicy.RuleId) FileTypesPolicy.Validate(value);
        else if (SoftwarePathsPolicy.IsRule(rule))
        {
            // The reason from TryTarget becomes the exception message.
            if (!SoftwarePathsPolicy.TryTarget(value, out _, out var reason)) throw new IOException(reason);
        }
        else if (rule == CompatRule) { if (value.Kind != RegistryValueKind.Binary || !LocalPath(value.Address.ValueName, false)) throw new IOException(RegistryMessages.CompatInvalid); }
        else if (rule == MuiRule) { if (value.Kind != RegistryValueKind.String || MuiTarget(value.Address.ValueName) is null) throw new IOException(RegistryMessages.RuleUnsupported); RegistryPolicy.Decode(value); }
        else throw new IOException(RegistryMessages.RuleUnsupported);
    }
    /// <summary>
    /// Returns after the first suffix that matches, e.g. "C:\app.exe.FriendlyAppName" yields
    /// "C:\app.exe", which must still pass LocalPath. A name with neither suffix yields null.
    /// </summary>
    static string? MuiTarget(string name) { foreach (var suffix in new[] { ".FriendlyAppName", ".ApplicationCompany" }) if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { var target = name[..^suffix.Length]; return LocalPath(target, true) ? target : null; } return null; }
    /// <summary>
    /// TypedURLs spans two keys, the URLs and their times, so both paths are returned. Any other
    /// rule throws.
    /// </summary>
    public static string[] GroupPaths(string rule) => RecentHistoryPolicy.IsRule(rule) ? [RecentHistoryPolicy.PathFor(rule)] :
        rule == RunMruRule ? [RunMruKey] : rule == TypedUrlsRule ? [TypedUrlsKey, TypedUrlsTimeKey] : throw new IOException(RegistryMessages.GroupUnsupported);
    public static RegistryCandidate GroupCandidate(RegistryGroupSnapshot group)
    {
        var valid = ValidateGroup(group, out var reason);
        // The first value from any key stands for the group. If no key has values, an empty Binary
        // value is built at the first key, which requires the group to hold at least one key. The
        // candidate is always marked Privacy with a frozen group.
        return new(group.Keys.SelectMany(k => k.Values).FirstOrDefault() ?? new(group.Keys[0].Address, group.Keys[0].NativeKeyPath ?? @"HKEY_LOCAL_MACHINE\", RegistryValueKind.Binary, []), "", RegistryTargetState.MissingLocal, valid, reason) { RuleId = group.RuleId, Purpose = RegistryPurpose.Privacy, Group = group.Freeze() };
    }
    /// <summary>
    /// Checks that the current snapshot matches the empty state expected after cleaning the
    /// original.
    /// </summary>
    public static bool EmptyMatches(RegistryGroupSnapshot original, RegistryGroupSnapshot current)
    {
        // Recent-history groups are compared by the fingerprint of the cleaned original.
        if (RecentHistoryPolicy.IsRule(original.RuleId)) return RecentHistoryPolicy.Cleaned(original).Fingerprint == current.Fingerprint;
        if (original.RuleId != current.RuleId || original.Keys.Count != current.Keys.Count) return false;
        // Each original key must match exactly one current key with the same id and native path
        // that has no values and no subkeys.
        return original.Keys.All(old => current.Keys.Count(k => k.Address.Id == old.Address.Id &&
            k.NativeKeyPath == old.NativeKeyPath && k.Values.Count == 0 && k.Subkeys.Count == 0) == 1);
    }
}
