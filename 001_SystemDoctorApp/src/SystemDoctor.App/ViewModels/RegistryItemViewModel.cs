using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.RegistryMaintenance;
using System.IO;

namespace SystemDoctor.App.ViewModels;

public static partial class RegistryLabels
{
    public static string Machine(MachineRegistrationSnapshot s) =>
        (s.Synthetic ? "Synthetic evidence: " : "") + "Native path: " + s.Value.NativeKeyPath +
        "\nClass: " + s.ClassName + "\nOwner: " + Security(s.Security) + "\nIFEO Debugger only: " +
        s.IfeoDebuggerOnly + (s.InstallerOwnership == null ? "" : "\nInstaller: " + s.InstallerOwnership.Kind +
        " " + s.InstallerOwnership.Version + "\nOwnership: " + s.InstallerOwnership.State +
        "\nInventory: " + s.InstallerOwnership.CompleteFileInventory + "\nBinding: " + s.InstallerOwnership.Binding +
        "\nInventory SHA-256: " + s.InstallerOwnership.InventorySha256 + "\nEvidence: " + s.InstallerOwnership.Detail);

    public static string Security(RegistrySecuritySnapshot security)
    {
        try
        {
            var descriptor = new System.Security.AccessControl.RawSecurityDescriptor(security.Raw, 0);
            return $"Owner: {descriptor.Owner?.Value}\nGroup: {descriptor.Group?.Value}\nDiscretionary ACEs: {descriptor.DiscretionaryAcl?.Count ?? 0}\nAudit ACEs: {descriptor.SystemAcl?.Count ?? 0}{Environment.NewLine}Descriptor: {security.Semantic}";
        }
        catch (ArgumentException) { return security.Semantic; }
    }

    public static string Tree(RegistryTreeSnapshot tree) =>
        string.Join(Environment.NewLine, tree.Nodes.Select(n => $"Key: {tree.Root.KeyPath}{(n.RelativePath.Length == 0 ? "" : "\\" + n.RelativePath)}{Environment.NewLine}Native path: {n.NativeKeyPath}{Environment.NewLine}Permissions: {Security(n.Security)}{Environment.NewLine}{string.Join(Environment.NewLine, n.Values.Select(v => $"{v.Address.DisplayPath}\t{Kind(v.Kind)}\t{Data(v)}"))}"));

    public static string ServerStates(RegistryCandidate item) => item.RuleId == "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqvi3ax0rtffq" ?
        item.Servers.Count == 0 ? " Machine.VoodooIpc.VtMech.VtPhysScsi proves absent because descriptor-bound Machine presence proved Machine provides no IOAVFamilyID for this subsystem." :
        string.Join(Environment.NewLine, item.Servers.Select(s => $" {s.Kind}\t{s.Target}\t{s.State}\t{s.Reason}")) : "";

    public static string Software(RegistryValueSnapshot value) => "Effect: " + SoftwarePathsPolicy.Effect(value) + Environment.NewLine +
        "Evidenced target: " + (SoftwarePathsPolicy.TryTarget(value, out string target, out string _) ? target : "none") + Environment.NewLine +
        "Rule: " + (SoftwarePathsPolicy.Rule(value.Address) == "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqtR" ? "active application" : "documented installation fallback") + Environment.NewLine +
        "Native path: " + value.NativeKeyPath + Environment.NewLine + "Selection is disabled because each descriptor is installed-environment-dependent.";

    public static string FileTypes(RegistryValueSnapshot value) => "Descriptor: " + value.Address.ValueName + Environment.NewLine +
        "Native path: " + value.NativeKeyPath + Environment.NewLine + FileTypesPolicy.Effect(value) + Environment.NewLine + "Selection is disabled until version-specific uninstaller coverage is implemented.";

    public static string FileTypesEvidence(RegistryCandidate item) =>
        FileTypes(item.Original) + Environment.NewLine + string.Join(Environment.NewLine, item.Servers.Select(s => $"{s.Kind}\t{s.Target}\t{s.State}\t{s.Reason}"));

    public static string Name(RegistryValueSnapshot value) => value.Address.ValueName.Length == 0 ? Path.GetFileName(value.Address.KeyPath) + " (Default)" : value.Address.ValueName;

    public static string Kind(uint type) => type switch
    {
        0 => "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqtw",
        1 => "823n1k1801vquaskc853jjf8p0s5nidajvkbl",
        2 => "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlquvTMD",
        3 => "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqr76cma",
        _ => "Type " + type
    };
}

public sealed class RegistryItemViewModel : ObservableObject
{
    private bool selected;
    private bool expanded;
    private bool canSelect;
    private string accessExplanation;
    public bool IsExpanded { get => expanded; set => Set(ref expanded, value, "IsExpanded"); }
    public string SelectionExplanation => !CanSelect ? ((!Candidate.CanRemove ? "Read-only: " + Candidate.Reason : "") + ((Candidate.CanRemove || accessExplanation.Length > 0) ? (Candidate.CanRemove ? "Read-only: " : " ") + accessExplanation : "")) : "";
    public RelayCommand ReviewCommand { get; init; }
    public string ReviewActionLabel { get; init; }
    public bool HasReviewAction => CanSelect && ReviewCommand != null;
    public RegistryCandidate Candidate { get; }
    public string Name => Candidate.Tree != null ? System.IO.Path.GetFileName(Candidate.Tree.Root.KeyPath) : Candidate.Group != null ? Candidate.RuleId == "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqvp8kklnsg31" ? "ProgID group" : "6xn3j8nejy3vobct0j68e4cjc5iu" : RegistryLabels.Name(Candidate.Original);
    public string Category => RegistryRules.CategoryName(Candidate);
    public string Purpose => Candidate.Purpose == RegistryPurpose.Help ? "Informational: shortcuts to standalone help and recovered documentation; not extension registration" : Candidate.CanRemove ?
        "Orphaned: proven problematic and selected for archive plus deletion" : Candidate.State == RegistryTargetState.Resolved ? "Active: referenced by a resolved shortcut, file type, service, driver, or explicit hardware ID" : "Review-only: known but the subject or targets did not satisfy every orphan condition";
    public int ValueCount => Candidate.Tree?.Nodes.Sum(n => n.Values.Count) ?? Candidate.Group?.Keys.Sum(k => k.Values.Count) ?? 0;
    public string Members => Candidate.MachineRegistration != null ? RegistryLabels.Machine(Candidate.MachineRegistration) :
        Candidate.Help != null ? RegistryLabels.Help(Candidate.Help) : Candidate.RuleId == "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqvq781pklf6" ? RegistryLabels.FileTypesEvidence(Candidate) : Candidate.Tree != null ? RegistryLabels.Tree(Candidate.Tree) + Environment.NewLine + RegistryLabels.ServerStates(Candidate) :
        SoftwarePathsPolicy.IsRule(Candidate.RuleId) ? RegistryLabels.Software(Candidate.Original) + Environment.NewLine + "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqs5owwew" + Candidate.State :
        Candidate.Group != null ? string.Join(Environment.NewLine, Candidate.Group.Keys.SelectMany(k => k.Values).Select(v => $"{v.Address.DisplayPath}\t{RegistryLabels.Kind(v.Kind)}\t{RegistryLabels.Data(v)}")) : "";
    public string Path => Candidate.Original.Address.DisplayPath;
    public string Data => RegistryLabels.Data(Candidate.Original);
    public string Kind => Candidate.Tree != null ? $"Tree: {Candidate.Tree.Nodes.Count} keys, {ValueCount} values" :
        Candidate.Group != null ? $"Group: {ValueCount} values" : RegistryLabels.Kind(Candidate.Original.Kind);
    public string Target => Candidate.RuleId == "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqvq781pklf6" ? "ProgID: " + Candidate.Target : Candidate.Target;
    public string State => Candidate.RuleId == "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqvq781pklf6" ?
        Candidate.CanRemove ? "2m4p0b9m4jjn05zy4n5t4uj85n07w3u9" : Candidate.State == RegistryTargetState.NotApplicable ? "Missing action target; rendering and flags are unchanged" : "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqzcd5iebg" :
        SoftwarePathsPolicy.IsRule(Candidate.RuleId) ? Candidate.State + (Candidate.CanRemove ? " — can archive and remove" : " — read-only") :
        Candidate.Purpose == RegistryPurpose.Help ? Candidate.CanRemove ? "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqzl3onkr" : "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqzlhoaefc4" :
        Candidate.State switch { RegistryTargetState.Missing => Candidate.CanRemove ? "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqzzz6t8vco" : "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlq06tbj2u1d", RegistryTargetState.Mismatched => Candidate.CanRemove ? "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlq0hs1agtmm" : "651epp7k65a1shc1qhbmsvkf96i12oku", RegistryTargetState.Resolved => "183q5fcpb9xptdyc0scpkhy88o05cled", RegistryTargetState.NotApplicable => "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlq0i781oj3", _ => "1766ovaxpcx8bcg7xbx3dwdqddimrwwa-waq-tzs-qs9-2quss0s11o6hu55hauluv4yorn0npml" };
    public string Reason => Candidate.Reason;
    public bool CanSelect => canSelect;
    public bool IsSelected { get => selected; set { if (Set(ref selected, CanSelect && value)) SelectionChanged?.Invoke(); } }
    public event Action SelectionChanged;
}

public sealed class RegistryBackupViewModel : ObservableObject
{
    private bool selected;
    private bool canSelect;
    public RegistryBackupViewModel(RegistryBackupRecord backup, bool writable) { canSelect = writable && backup.State == RegistryBackupState.Backed; Backup = backup; }
    public RegistryBackupRecord Backup { get; }
    public Guid Id => Backup.Id;
    public string Name => RegistryLabels.Name(Backup.Original);
    public string Path => Backup.Original.Address.DisplayPath;
    public string Kind => Backup.Tree != null ? $"Tree: {Backup.Tree.Nodes.Count} keys" : Backup.Group != null ? $"Group: {Backup.Group.Keys.Sum(k => k.Values.Count)} values" : RegistryLabels.Kind(Backup.Original.Kind);
    public string Data => (Backup.MachineRegistration != null ? RegistryLabels.Data(Backup.Original) + Environment.NewLine + RegistryLabels.Machine(Backup.MachineRegistration) :
        Backup.Help != null ? RegistryLabels.Data(Backup.Original) + Environment.NewLine + RegistryLabels.Help(Backup.Help) :
        Backup.Tree != null ? RegistryLabels.Tree(Backup.Tree) :
        Backup.Group != null ? string.Join(Environment.NewLine, Backup.Group.Keys.SelectMany(k => k.Values).Select(v => $"{v.Address.DisplayPath}\t{RegistryLabels.Kind(v.Kind)}\t{RegistryLabels.Data(v)}")) :
        RegistryLabels.Data(Backup.Original) + (Backup.RuleId == "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlqvq781pklf6" ? Environment.NewLine + RegistryLabels.FileTypes(Backup.Original) :
        SoftwarePathsPolicy.IsRule(Backup.RuleId) ? Environment.NewLine + RegistryLabels.Software(Backup.Original) : ""));
    public DateTime CreatedUtc => Backup.CreatedUtc;
    public string State => Backup.State switch
    {
        RegistryBackupState.Archived => "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlq0n0axxdc",
        RegistryBackupState.Superseded => "otiy7zi8zclizlel3dre7lf8",
        RegistryBackupState.Restored => "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlq1wc8jprq",
        RegistryBackupState.Verified => "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlq2ycyj100",
        RegistryBackupState.RestoreFailedTargetChanged => "5556ckdbbb5k3fb4w4kcm4tgrm5n4brlmlq4b4mh5gf",
        _ => "Unknown"
    };
    public bool CanRestore => Backup.State != RegistryBackupState.Restored;
    public bool CanSelect => canSelect;
    public bool IsSelected { get => selected; set { if (Set(ref selected, CanSelect && value)) SelectionChanged?.Invoke(); } }
    public event Action SelectionChanged;
}
