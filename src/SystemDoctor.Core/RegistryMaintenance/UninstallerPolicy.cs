/*
 * Validates snapshots of one uninstall entry key directly under Key in the local-machine hive, and
 * derives the program and folder that entry points to. TryScope fixes the allowed address.
 * Validate checks the tree's shape, runs Node over the parent and the entry key, and ends by
 * calling Targets, so an entry whose targets cannot be derived is rejected too. Every failure is
 * an IOException.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>Typed policy for one HKLM Programs and Features entry without subkeys.</summary>
public static class UninstallerPolicy
{
    public const string RuleId = "uninstaller-orphan.v1", Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public static bool TryScope(RegistryAddress a, out string parent, out string leaf)
    {
        parent = Key; leaf = "";
        if (a is null || a.Hive != RegistryHiveScope.LocalMachine || !Enum.IsDefined(a.View) || a.ValueName != "" || a.KeyPath is null ||
            !a.KeyPath.StartsWith(Key + @"\", StringComparison.OrdinalIgnoreCase)) return false;
        leaf = a.KeyPath[(Key.Length + 1)..];
        // The leaf must be a single key name: AppX under Key passes, while AppX\Sub, ".", ".." or
        // a 256-character name fail.
        return leaf.Length is > 0 and <= 255 && !leaf.Contains('\\') && !leaf.Any(char.IsControl) && leaf is not ("." or "..");
    }

    public static void Validate(RegistryTreeSnapshot t, bool full = true)
    {
        // The tree must hold exactly one node, the entry key itself with an empty relative path,
        // plus a separate Parent node standing for Key.
        if (t is null || t.RuleId != RuleId || !TryScope(t.Root, out var parent, out _) || t.Parent is null || t.Nodes is not { Count: 1 } || t.Nodes[0]?.RelativePath != "")
            throw new IOException("Invalid uninstaller tree snapshot.");
        // With full false, security data not marked complete is accepted; every other limit still
        // applies.
        Node(t, t.Parent, parent, full);
        Node(t, t.Nodes[0], t.Root.KeyPath, full);
        Targets(t);
    }

    private static void Node(RegistryTreeSnapshot t, RegistryTreeNode n, string path, bool full)
    {
        if (n.Security?.Raw is not { Length: > 0 and <= 65536 } || (full && !n.Security.Complete) || string.IsNullOrWhiteSpace(n.Security.Semantic) ||
            n.Security.Semantic.Length > 131072 || string.IsNullOrWhiteSpace(n.NativeKeyPath) || n.NativeKeyPath.Length > 4096 || n.Values is null || n.Values.Count > 128)
            throw new IOException("Invalid uninstaller key snapshot.");
        // Value names are unique per node ignoring case, which also keeps Named in Targets from
        // ever meeting two matches.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in n.Values)
            if (v?.Address is null || v.Address.Hive != t.Root.Hive || v.Address.View != t.Root.View || !string.Equals(v.Address.KeyPath, path, StringComparison.OrdinalIgnoreCase) ||
                v.Address.ValueName is null || v.Address.ValueName.Length > 16383 || !names.Add(v.Address.ValueName) || v.NativeKeyPath != n.NativeKeyPath || v.Data is null || v.Data.Length > 65536)
                throw new IOException("Invalid uninstaller value snapshot.");
    }

    /// <summary>The program the entry uninstalls with and the folder it was installed to.</summary>
    public static UninstallerTargets Targets(RegistryTreeSnapshot t)
    {
        var values = t.Nodes.Single(n => n.RelativePath == "").Values;
        RegistryValueSnapshot? Named(string name) => values.SingleOrDefault(v => v.Address.ValueName.Equals(name, StringComparison.OrdinalIgnoreCase));
        var command = Named("UninstallString") ?? throw new IOException("The uninstall entry has no uninstall command.");
        // UninstallString must yield a program path through RegistryPolicy.TryTarget; its reason
        // becomes the exception message.
        if (!RegistryPolicy.TryTarget(command, out var executable, out var reason)) throw new IOException(reason);
        var location = Named("InstallLocation") is { } folder ? RegistryPolicy.Decode(folder).Trim().Trim('"').TrimEnd('\\') : "";
        var directory = RegistryRules.LocalPath(location, false) ? location : executable[..executable.LastIndexOf('\\')];
        return new(executable, directory);
    }
}
