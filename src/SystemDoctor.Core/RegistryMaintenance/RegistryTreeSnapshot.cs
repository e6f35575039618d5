/*
 * Models a frozen two-level registry tree (a parent key plus named child nodes, each with class
 * name, security and values), derives hashes over it, routes tree work to per-rule policies, and
 * checks installer-ownership proofs for SharedDLLs counts. Freezing a snapshot freezes the parent
 * and every node, and each node freezes its security and values. ReviewFingerprint hashes the
 * whole record, while Fingerprint hashes a reduced shape whose child lists are sorted
 * case-insensitively. RegistryTreePolicy picks a policy by rule id, and SharedDllsPolicy accepts a
 * proof only when its binding hash matches the current snapshot fields.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace SystemDoctor.Core.RegistryMaintenance;

public sealed record RegistryTreeNode(string RelativePath,
               string NativeKeyPath,
               string? ClassName,
               RegistrySecuritySnapshot Security,
               IReadOnlyList<RegistryValueSnapshot> Values)
{
    /// <summary>
    /// The with expression keeps path, native path and class name, and replaces Values with a new
    /// read-only array of frozen entries.
    /// </summary>
    public RegistryTreeNode Freeze() => this with { Security = Security.Freeze(), Values = Values.Select(v => v.Freeze()).ToArray().AsReadOnly() };

    /// <summary>
    /// Values are sorted by address id, ignoring case, before hashing, so enumeration order does
    /// not change the result. Security contributes only its Semantic and Complete parts.
    /// </summary>
    [JsonIgnore] public string Fingerprint => RegistryHash.Of(new
    {
        RelativePath,
        NativeKeyPath,
        ClassName,
        Security = Security.Semantic,
        Security.Complete,
        Values = Values.OrderBy(v => v.Address.Id, StringComparer.OrdinalIgnoreCase).Select(v => v.Fingerprint).ToArray()
    });
}

/// <summary>Frozen depth-two registry-tree state.</summary>
public sealed record RegistryTreeSnapshot(RegistryAddress Root,
                  string RuleId,
                  RegistryTreeNode Parent,
                  IReadOnlyList<RegistryTreeNode> Nodes)
{
    /// <summary>
    /// The id is the root's id prefixed with "tree:".
    /// </summary>
    [JsonIgnore] public string Id => "tree:" + Root.Id;

    public RegistryTreeSnapshot Freeze() => this with { Parent = Parent.Freeze(), Nodes = Nodes.Select(n => n.Freeze()).ToArray().AsReadOnly() };

    /// <summary>
    /// Nothing is reordered or reduced before hashing, so this depends on every field in the order
    /// the lists hold them.
    /// </summary>
    [JsonIgnore] public string ReviewFingerprint => RegistryHash.Of(this);

    /// <summary>
    /// Nodes are sorted by relative path, ignoring case, and the parent contributes only its own
    /// fingerprint.
    /// </summary>
    [JsonIgnore] public string Fingerprint => RegistryHash.Of(new
    {
        Root = Root.Id,
        RuleId,
        Parent = Parent.Fingerprint,
        Nodes = Nodes.OrderBy(n => n.RelativePath, StringComparer.OrdinalIgnoreCase).Select(n => n.Fingerprint).ToArray()
    });
}

/// <summary>
/// ValidateRestore has an empty default body, so a backend that does not override it raises nothing
/// there.
/// </summary>
public interface IRegistryTreeBackend
{
    /// <summary>Open only the exact frozen parent and named children, then snapshot containment, rights, auditability, and values.</summary>
    RegistryCandidate InspectTree(RegistryTreeSnapshot expected, IReadOnlyList<string> exclusions);
    /// <summary>Open a revalidated transaction handle; no traversal API may be exposed.</summary>
    IRegistryTreeSession OpenTree(RegistryTreeSnapshot expected, bool writable);
    /// <summary>Backend-mandatory authority re-check without reopening through the public inspect API.</summary>
    void ValidateRestore(RegistryTreeSnapshot expected) { }
}

public static class RegistryTreePolicy
{
    /// <summary>A tree's parent node is its own root (relative path ""); besides its default value it keeps only a value literally named "(default)".</summary>
    public const string ParentRelativePath = "", LiteralDefaultValueName = "(default)";
    /// <summary>
    /// Both context-menu rules map to ContextMenu, and any unrecognized rule throws IOException.
    /// </summary>
    public static RegistryTreeKind Kind(string rule) => rule == ContextMenuPolicy.StaticRule || rule == ContextMenuPolicy.ComRule ? RegistryTreeKind.ContextMenu : rule == ComComponentsPolicy.Rule ? RegistryTreeKind.ComComponents : rule == UninstallerPolicy.RuleId ? RegistryTreeKind.Uninstaller : throw new IOException("This registry-tree rule is not supported.");
    /// <summary>
    /// Any rule other than uninstaller or COM components falls through to ContextMenuPolicy, which
    /// is also passed the rule.
    /// </summary>
    public static bool TryScope(RegistryAddress address, string rule, out string parent, out string leaf) => rule == UninstallerPolicy.RuleId ? UninstallerPolicy.TryScope(address, out parent, out leaf) : rule == ComComponentsPolicy.Rule ? ComComponentsPolicy.TryScope(address, out parent, out leaf) : ContextMenuPolicy.TryScope(address, rule, out parent, out leaf);
    /// <summary>
    /// A null tree gives a null RuleId, which matches neither rule, so it reaches
    /// ContextMenuPolicy.Validate still null.
    /// </summary>
    public static void Validate(RegistryTreeSnapshot? tree, bool full = true) { if ((tree?.RuleId) == UninstallerPolicy.RuleId) UninstallerPolicy.Validate(tree!, full); else if ((tree?.RuleId) == ComComponentsPolicy.Rule) ComComponentsPolicy.Validate(tree!, full); else ContextMenuPolicy.Validate(tree, full); }
    /// <summary>
    /// Delegates to ContextMenuPolicy whatever the tree's rule is.
    /// </summary>
    public static RegistryValueSnapshot? Representative(RegistryTreeSnapshot? tree) => ContextMenuPolicy.Representative(tree);
}

/// <summary>Durable proof from Windows Installer state (MsiGetComponentPathEx); deliberately opaque and separate
/// from COM ProgIds/class values. Never log or present the raw absolute path because MACHINE-hive values are private.</summary>
public sealed record InstallerOwnershipProof(string Kind, int Version, InstallerOwnershipState State, string Binding, string InventorySha256, string Detail, bool CompleteFileInventory)
{ public const string CurrentKind = "windows-installer-component-files.v1"; public const string NativeKeyPathsKind = "windows-installer-component-keypaths.v1"; }

public static class SharedDllsPolicy
{
    public const string RuleId = MachineRegistrationPolicy.SharedDllsRule;
    /// <summary>
    /// If value, class name, security, Windows root, Synthetic or IfeoDebuggerOnly change after a
    /// proof is recorded, the hash differs and Qualified fails.
    /// </summary>
    public static string Binding(MachineRegistrationSnapshot s) => RegistryHash.Of(new { s.Value, s.ClassName, s.Security, WindowsRoot = s.WindowsRoot, s.Synthetic, s.IfeoDebuggerOnly });
    public static bool Qualified(MachineRegistrationSnapshot s)
    {
        var p = s.InstallerOwnership;
        // A null proof fails the property pattern. The inventory hash must be exactly 64 hex
        // digits of either case, and Detail must be non-blank and at most 4000 characters.
        return p is { Kind: InstallerOwnershipProof.CurrentKind, Version: 1, State: InstallerOwnershipState.Owned, CompleteFileInventory: true } && p.Binding == Binding(s) && p.InventorySha256 is { Length: 64 } inventory && inventory.All(Uri.IsHexDigit) && !string.IsNullOrWhiteSpace(p.Detail) && p.Detail.Length <= 4000;
    }
    public static MachineRegistrationLocation Resolve(RegistryValueSnapshot value, string windowsRoot)
    {
        // A count must be a REG_DWORD holding exactly 4 bytes.
        if (value.Kind != RegistryValueKind.DWord || value.Data.Length != 4) throw new IOException("A SharedDLLs count must be a REG_DWORD value.");
        var target = MachineRegistrationPolicy.Canonical(value.Address.ValueName);
        // The value name is the file path, and its directory is everything before the last
        // backslash. For example, a canonical "C:\Windows\x.dll" gives "C:\Windows".
        return new(MachineRegistrationPolicy.SharedDllsRule, target[..target.LastIndexOf('\\')], target, windowsRoot);
    }
    /// <summary>
    /// Throws IOException unless Qualified holds, so callers get no partial acceptance.
    /// </summary>
    public static void Validate(MachineRegistrationSnapshot s) { if (!Qualified(s)) throw new IOException("No compatible existing-file-only installer-ownership proof is recorded. Local probes are advisory; ambiguous, deliberately abandoned, cross-terminal, active component-keypath, non-installer, or incomplete-inventory states stay review-only."); }
}
