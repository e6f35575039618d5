/*
 * Turns registry scan candidates and backup records into display text and selection state for the
 * app's views. RegistryLabels holds static formatters that render snapshots (security descriptors,
 * key trees, values, machine registrations) as tab- and newline-separated text.
 * RegistryItemViewModel wraps one scan candidate and RegistryBackupViewModel wraps one backup
 * record; each picks a formatter by which optional parts of its source are set. Both decide at
 * construction whether they can be selected, and raise SelectionChanged only when the selected
 * flag actually changes, so the owner can react to each change.
 */
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.RegistryMaintenance;
using System.IO;

namespace SystemDoctor.App.ViewModels;

public static partial class RegistryLabels
{
    /// <summary>
    /// The "Synthetic evidence: " prefix appears only when the snapshot is flagged synthetic. The
    /// installer lines are appended only when InstallerOwnership is non-null; otherwise the text
    /// ends at the IFEO line.
    /// </summary>
    public static string Machine(MachineRegistrationSnapshot s) =>
        (s.Synthetic ? "Synthetic evidence: " : "") + "Native path: " + s.Value.NativeKeyPath +
        "\nClass: " + s.ClassName + "\nOwner: " + Security(s.Security) + "\nIFEO Debugger only: " +
        s.IfeoDebuggerOnly + (s.InstallerOwnership == null ? "" : "\nInstaller: " + s.InstallerOwnership.Kind +
        " " + s.InstallerOwnership.Version + "\nOwnership: " + s.InstallerOwnership.State +
        "\nInventory: " + s.InstallerOwnership.CompleteFileInventory + "\nBinding: " + s.InstallerOwnership.Binding +
        "\nInventory SHA-256: " + s.InstallerOwnership.InventorySha256 + "\nEvidence: " + s.InstallerOwnership.Detail);

    /// <summary>
    /// Parses the raw descriptor bytes from offset 0 and lists owner and group SIDs plus ACE
    /// counts, followed by the semantic text. A missing ACL counts as 0. If the bytes cannot be
    /// parsed, the ArgumentException is caught and only the semantic text is returned.
    /// </summary>
    public static string Security(RegistrySecuritySnapshot security)
    {
        try
        {
            var descriptor = new System.Security.AccessControl.RawSecurityDescriptor(security.Raw, 0);
            return $"Owner: {descriptor.Owner?.Value}\nGroup: {descriptor.Group?.Value}\nDiscretionary ACEs: {descriptor.DiscretionaryAcl?.Count ?? 0}\nAudit ACEs: {descriptor.SystemAcl?.Count ?? 0}{Environment.NewLine}Descriptor: {security.Semantic}";
        }
        catch (ArgumentException) { return security.Semantic; }
    }

    /// <summary>
    /// Writes one block per node, with the blocks joined by newlines. The key line appends a
    /// backslash and the relative path only when that path is non-empty: root "HKLM\Software\X"
    /// with relative "Sub" gives "HKLM\Software\X\Sub", and the root node itself shows just the
    /// root path.
    /// </summary>
    public static string Tree(RegistryTreeSnapshot tree) =>
        string.Join(Environment.NewLine, tree.Nodes.Select(n => $"Key: {tree.Root.KeyPath}{(n.RelativePath.Length == 0 ? "" : "\\" + n.RelativePath)}{Environment.NewLine}Native path: {n.NativeKeyPath}{Environment.NewLine}Permissions: {Security(n.Security)}{Environment.NewLine}{string.Join(Environment.NewLine, n.Values.Select(v => $"{v.Address.DisplayPath}\t{Kind(v.Kind)}\t{Data(v)}"))}"));

    /// <summary>
    /// Produces text only for the COM components rule; every other rule gets an empty string. With
    /// no servers it returns a fixed sentence, otherwise one tab-separated line per server.
    /// </summary>
    public static string ServerStates(RegistryCandidate item) => item.RuleId == ComComponentsPolicy.Rule ?
        item.Servers.Count == 0 ? " Machine.VoodooIpc.VtMech.VtPhysScsi proves absent because descriptor-bound Machine presence proved Machine provides no IOAVFamilyID for this subsystem." :
        string.Join(Environment.NewLine, item.Servers.Select(s => $" {s.Kind}\t{s.Target}\t{s.State}\t{s.Reason}")) : "";

    /// <summary>
    /// The target line shows "none" when TryTarget fails. Any rule other than ToolsRule is labelled
    /// as the installation fallback.
    /// </summary>
    public static string Software(RegistryValueSnapshot value) => "Effect: " + SoftwarePathsPolicy.Effect(value) + Environment.NewLine +
        "Evidenced target: " + (SoftwarePathsPolicy.TryTarget(value, out string target, out string _) ? target : "none") + Environment.NewLine +
        "Rule: " + (SoftwarePathsPolicy.Rule(value.Address) == SoftwarePathsPolicy.ToolsRule ? "active application" : "documented installation fallback") + Environment.NewLine +
        "Native path: " + value.NativeKeyPath + Environment.NewLine + "Selection is disabled because each descriptor is installed-environment-dependent.";

    public static string FileTypes(RegistryValueSnapshot value) => "Descriptor: " + value.Address.ValueName + Environment.NewLine +
        "Native path: " + value.NativeKeyPath + Environment.NewLine + FileTypesPolicy.Effect(value) + Environment.NewLine + "Selection is disabled until version-specific uninstaller coverage is implemented.";

    public static string FileTypesEvidence(RegistryCandidate item) =>
        FileTypes(item.Original) + Environment.NewLine + string.Join(Environment.NewLine, item.Servers.Select(s => $"{s.Kind}\t{s.Target}\t{s.State}\t{s.Reason}"));

    /// <summary>
    /// An empty value name means the key's default value, so the last segment of the key path is
    /// shown instead: "HKCU\Software\Foo" becomes "Foo (Default)".
    /// </summary>
    public static string Name(RegistryValueSnapshot value) => value.Address.ValueName.Length == 0 ? Path.GetFileName(value.Address.KeyPath) + " (Default)" : value.Address.ValueName;

    /// <summary>
    /// Type numbers without a case are shown raw, so 7 becomes "Type 7".
    /// </summary>
    public static string Kind(uint type) => type switch
    {
        0 => "REG_NONE",
        RegistryValueKind.String => "REG_SZ",
        RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
        RegistryValueKind.Binary => "REG_BINARY",
        _ => "Type " + type
    };
}

public sealed class RegistryItemViewModel : ObservableObject
{
    /// <summary>
    /// Backing field for IsSelected; the setter keeps it false whenever CanSelect is false.
    /// </summary>
    private bool selected;
    private bool expanded;
    /// <summary>
    /// Fixed at construction; nothing in this class changes it afterwards.
    /// </summary>
    private bool canSelect;
    private string accessExplanation;
    public bool IsExpanded { get => expanded; set => Set(ref expanded, value, "IsExpanded"); }
    /// <summary>
    /// Empty when the item is selectable. Otherwise the rule reason comes first when the candidate
    /// cannot be removed, then the access explanation. If CanRemove is false and the access text is
    /// "", the result is "Read-only: &lt;reason&gt;". If CanRemove is true and the access text is
    /// "X", the result is "Read-only: X".
    /// </summary>
    public string SelectionExplanation => !CanSelect ? ((!Candidate.CanRemove ? "Read-only: " + Candidate.Reason : "") + ((Candidate.CanRemove || accessExplanation.Length > 0) ? (Candidate.CanRemove ? "Read-only: " : " ") + accessExplanation : "")) : "";
    public RelayCommand ReviewCommand { get; init; }
    public string ReviewActionLabel { get; init; }
    public bool HasReviewAction => CanSelect && ReviewCommand != null;
    public RegistryItemViewModel(RegistryCandidate candidate, bool writable, string accessExplanation)
    {
        Candidate = candidate;
        // Selection needs both write access and rule eligibility, so a read-only session disables
        // every item whatever its state.
        canSelect = writable && RegistryRules.Eligible(candidate);
        this.accessExplanation = accessExplanation;
    }
    public RegistryCandidate Candidate { get; }
    /// <summary>
    /// Checks in this order: the tree's root key, then the group, then the single value. A
    /// file-types group gets a fixed label, while other groups are named after the first key's last
    /// segment.
    /// </summary>
    public string Name => Candidate.Tree != null ? System.IO.Path.GetFileName(Candidate.Tree.Root.KeyPath) : Candidate.Group != null ? Candidate.RuleId == FileTypesPolicy.RuleId ? "ProgID group" : System.IO.Path.GetFileName(Candidate.Group.Keys[0].Address.KeyPath) : RegistryLabels.Name(Candidate.Original);
    public string Category => RegistryRules.CategoryName(Candidate);
    /// <summary>
    /// Help candidates are labelled informational before removability or state is checked.
    /// </summary>
    public string Purpose => Candidate.Help != null ? "Informational: shortcuts to standalone help and recovered documentation; not extension registration" : Candidate.CanRemove ?
        "Orphaned: proven problematic and selected for archive plus deletion" : Candidate.State == RegistryTargetState.Present ? "Active: referenced by a resolved shortcut, file type, service, driver, or explicit hardware ID" : "Review-only: known but the subject or targets did not satisfy every orphan condition";
    /// <summary>
    /// Counts values across tree nodes or group keys. A plain single-value candidate reports 0.
    /// </summary>
    public int ValueCount => Candidate.Tree?.Nodes.Sum(n => n.Values.Count) ?? Candidate.Group?.Keys.Sum(k => k.Values.Count) ?? 0;
    /// <summary>
    /// The first matching source wins: machine registration, help, file-types rule, tree (plus
    /// server states), software-paths rule, group. An empty string is returned when none apply.
    /// </summary>
    public string Members => Candidate.MachineRegistration != null ? RegistryLabels.Machine(Candidate.MachineRegistration) :
        Candidate.Help != null ? RegistryLabels.Help(Candidate.Help) : Candidate.RuleId == FileTypesPolicy.RuleId ? RegistryLabels.FileTypesEvidence(Candidate) : Candidate.Tree != null ? RegistryLabels.Tree(Candidate.Tree) + Environment.NewLine + RegistryLabels.ServerStates(Candidate) :
        SoftwarePathsPolicy.IsRule(Candidate.RuleId) ? RegistryLabels.Software(Candidate.Original) + Environment.NewLine + "Target state: " + Candidate.State :
        Candidate.Group != null ? string.Join(Environment.NewLine, Candidate.Group.Keys.SelectMany(k => k.Values).Select(v => $"{v.Address.DisplayPath}\t{RegistryLabels.Kind(v.Kind)}\t{RegistryLabels.Data(v)}")) : "";
    public string Path => Candidate.Original.Address.DisplayPath;
    public string Data => RegistryLabels.Data(Candidate.Original);
    /// <summary>
    /// For example, a tree of 3 nodes holding 12 values in total reads "Tree: 3 keys, 12 values".
    /// </summary>
    public string Kind => Candidate.Tree != null ? $"Tree: {Candidate.Tree.Nodes.Count} keys, {ValueCount} values" :
        Candidate.Group != null ? $"Group: {ValueCount} values" : RegistryLabels.Kind(Candidate.Original.Kind);
    public string Target => Candidate.RuleId == FileTypesPolicy.RuleId ? "ProgID: " + Candidate.Target : Candidate.Target;
    /// <summary>
    /// Rule-specific wording comes first (file types, software paths, help). Only other candidates
    /// fall through to the generic target-state switch, where a present target is always "kept".
    /// </summary>
    public string State => Candidate.RuleId == FileTypesPolicy.RuleId ?
        Candidate.CanRemove ? "Orphaned Open With entry — can back up and remove" : Candidate.State == RegistryTargetState.OrphanedRegistration ? "Missing action target; rendering and flags are unchanged" : "Registered ProgID — read-only" :
        SoftwarePathsPolicy.IsRule(Candidate.RuleId) ? Candidate.State + (Candidate.CanRemove ? " — can archive and remove" : " — read-only") :
        Candidate.Help != null ? Candidate.CanRemove ? "Help location missing — can back up and remove" : "Help location — read-only" :
        Candidate.State switch { RegistryTargetState.MissingLocal => Candidate.CanRemove ? "Target missing — can back up and remove" : "Target missing — read-only", RegistryTargetState.Unavailable => Candidate.CanRemove ? "Target unavailable — can back up and remove" : "Target unavailable — read-only", RegistryTargetState.Present => "Target present — kept", RegistryTargetState.OrphanedRegistration => "Orphaned registration", _ => "Not checked — read-only" };
    public string Reason => Candidate.Reason;
    public bool CanSelect => canSelect;
    /// <summary>
    /// A true value is stored only when CanSelect allows it. The event fires only when Set reports
    /// a change, so re-assigning the same value raises nothing.
    /// </summary>
    public bool IsSelected { get => selected; set { if (Set(ref selected, CanSelect && value)) SelectionChanged?.Invoke(); } }
    public event Action SelectionChanged;
}

public sealed class RegistryBackupViewModel : ObservableObject
{
    private bool selected;
    private bool canSelect;
    /// <summary>
    /// Only records in the Removed state can be selected, and only with write access.
    /// </summary>
    public RegistryBackupViewModel(RegistryBackupRecord backup, bool writable) { canSelect = writable && backup.State == RegistryBackupState.Removed; Backup = backup; }
    public RegistryBackupRecord Backup { get; }
    public Guid Id => Backup.Id;
    public string Name => RegistryLabels.Name(Backup.Original);
    public string Path => Backup.Original.Address.DisplayPath;
    public string Kind => Backup.Tree != null ? $"Tree: {Backup.Tree.Nodes.Count} keys" : Backup.Group != null ? $"Group: {Backup.Group.Keys.Sum(k => k.Values.Count)} values" : RegistryLabels.Kind(Backup.Original.Kind);
    /// <summary>
    /// The first matching source wins: machine registration, help, tree, group. A plain value adds
    /// file-types or software-paths detail only when its rule matches.
    /// </summary>
    public string Data => (Backup.MachineRegistration != null ? RegistryLabels.Data(Backup.Original) + Environment.NewLine + RegistryLabels.Machine(Backup.MachineRegistration) :
        Backup.Help != null ? RegistryLabels.Data(Backup.Original) + Environment.NewLine + RegistryLabels.Help(Backup.Help) :
        Backup.Tree != null ? RegistryLabels.Tree(Backup.Tree) :
        Backup.Group != null ? string.Join(Environment.NewLine, Backup.Group.Keys.SelectMany(k => k.Values).Select(v => $"{v.Address.DisplayPath}\t{RegistryLabels.Kind(v.Kind)}\t{RegistryLabels.Data(v)}")) :
        RegistryLabels.Data(Backup.Original) + (Backup.RuleId == FileTypesPolicy.RuleId ? Environment.NewLine + RegistryLabels.FileTypes(Backup.Original) :
        SoftwarePathsPolicy.IsRule(Backup.RuleId) ? Environment.NewLine + RegistryLabels.Software(Backup.Original) : ""));
    public DateTime CreatedUtc => Backup.CreatedUtc;
    public string State => Backup.State switch
    {
        RegistryBackupState.Removed => "Removed — can restore",
        RegistryBackupState.NotPerformed => "Not performed",
        RegistryBackupState.Restored => "Restored",
        RegistryBackupState.Prepared => "Backed up, not removed",
        RegistryBackupState.RecoveryRequired => "Needs checking",
        _ => "Unknown"
    };
    /// <summary>
    /// Independent of CanSelect: any state other than Restored reports true, including NotPerformed
    /// and Prepared.
    /// </summary>
    public bool CanRestore => Backup.State != RegistryBackupState.Restored;
    public bool CanSelect => canSelect;
    /// <summary>
    /// Same coercion as the item model: without CanSelect the flag stays false, and
    /// SelectionChanged fires only on an actual change.
    /// </summary>
    public bool IsSelected { get => selected; set { if (Set(ref selected, CanSelect && value)) SelectionChanged?.Invoke(); } }
    public event Action SelectionChanged;
}
