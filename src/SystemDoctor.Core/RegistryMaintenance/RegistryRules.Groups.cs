/*
 * Checks paths and registry group snapshots against fixed bounded shapes before the maintenance
 * code acts on them. ValidateGroup reports the first problem it finds as a reason instead of
 * throwing, and turns an IOException from GroupPaths into that reason.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public static partial class RegistryRules
{
    /// <summary>An absolute local drive path (no UNC, device, relative, stream or environment forms); a program path ends in .exe.</summary>
    public static bool LocalPath(string path, bool program) =>
        path is { Length: > 3 and <= 260 } && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\' && path.IndexOf(':', 2) < 0 &&
        path.IndexOfAny(['/', '%', '"', '<', '>', '|', '?', '*']) < 0 && !path.Any(char.IsControl) && !path.Contains(@"\\") &&
        !path.Split('\\').Any(part => part is "." or "..") && (!program || path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));

    public static bool ValidateGroup(RegistryGroupSnapshot group, out string reason)
    {
        reason = "";
        string[] paths;
        try { paths = GroupPaths(group?.RuleId!); }
        catch (IOException error) { reason = error.Message; return false; }
        // Keys must number at least one and no more than the rule's paths, and their key paths
        // must be distinct ignoring case, so each rule path appears at most once.
        if (group!.Keys is null || group.Keys.Count == 0 || group.Keys.Count > paths.Length ||
            group.Keys.Select(k => k?.Address?.KeyPath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != group.Keys.Count)
        { reason = "The group does not hold its rule's keys."; return false; }
        foreach (var key in group.Keys)
        {
            // Each key must be addressed as a key (empty value name) in the current-user hive at a
            // path its rule lists. Subkey names must be 1 to 255 characters with no control
            // characters.
            if (key?.Address is not { Hive: RegistryHiveScope.CurrentUser, ValueName: "" } || !Enum.IsDefined(key.Address.View) ||
                !paths.Contains(key.Address.KeyPath, StringComparer.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(key.NativeKeyPath) ||
                key.NativeKeyPath.Length > 4096 || key.Values is null || key.Values.Count > 1024 || key.Subkeys is null || key.Subkeys.Count > 2000 ||
                key.Subkeys.Any(s => s is null || s.Length is 0 or > 255 || s.Any(char.IsControl)))
            { reason = "A group key is outside its rule."; return false; }
            // Value names must be unique within a key ignoring case. The set is rebuilt for each
            // key, so the same name may appear under different keys.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every value must sit at its key's own hive, view, path and native path, with data of
            // at most 65,536 bytes.
            if (key.Values.Any(v => v?.Address is null || v.Address.Hive != key.Address.Hive || v.Address.View != key.Address.View ||
                    !string.Equals(v.Address.KeyPath, key.Address.KeyPath, StringComparison.OrdinalIgnoreCase) || v.Address.ValueName is null ||
                    v.Address.ValueName.Length > 16_383 || !names.Add(v.Address.ValueName) || v.NativeKeyPath != key.NativeKeyPath ||
                    v.Data is null || v.Data.Length > 65_536))
            { reason = "A group value is outside its key."; return false; }
        }
        return true;
    }
}
