/*
 * A confirmation dialog for a registry removal or restore plan. Each public constructor tests the
 * plan items in a fixed order: machine registration, help, tree, then file types or software. The
 * first kind that matches chooses a builder. The builder checks the items where needed and turns
 * them into a ReviewData of texts plus one card per value, group or tree node. That record becomes
 * the DataContext. The checkbox handlers read it back to decide whether Confirm may be enabled,
 * and the click handler checks again before setting DialogResult.
 */
using System.Windows;
using Sv = SystemDoctor.Core.RegistryMaintenance.RegistryValueSnapshot;
using Refs = System.Collections.Generic.IReadOnlyList<SystemDoctor.Core.RegistryMaintenance.RegistryCandidate>;

namespace SystemDoctor.App.Views;

public partial class RegistryReviewWindow : Window {
    const string FileTypesNotice = "Current-user alternate Open With membership values only; no full association repair. Extension/ProgID keys, siblings, permissions and default-app/UserChoice settings are retained. File/folder exclusions do not apply to this registry-only reference. Windows or installers may change registration after the final check. ";
    /// <summary>
    /// Used as the whole description for software reviews; the trailing space lets the restore
    /// review append the catalog's restore notice directly.
    /// </summary>
    const string SoftwareNotice = "Changes a saved app preference, not its target file, app installation or measured Windows performance. Close 7-Zip File Manager and GUI first. Settings, application activity and external targets are checked again before commit; changes remain possible after the final check and a later app write may replace the preference. ";

    /// <summary>
    /// One card on the review list. Group and tree cards reuse the fields: Path carries key paths,
    /// and Kind carries a value count.
    /// </summary>
    sealed record ValueData(string Name, string Path, string Kind, string Data);
    /// <summary>
    /// The two consent flags add checkboxes that must also be ticked before Confirm is enabled.
    /// </summary>
    sealed record ReviewData(string Title, string Description, string Acknowledgment, string Action, IReadOnlyList<ValueData> Values, bool RequiresPrivacyConsent = false, bool RequiresTreeConsent = false);

    /// <summary>
    /// Every item must carry a machine registration, have no help, tree or group, and match a
    /// machine-registration rule. Any other item makes the whole plan a mixed review and throws, so
    /// one dialog never shows two kinds. Each card's data adds the target and the machine
    /// registration label under the value data.
    /// </summary>
    static ReviewData MachineReview(SystemDoctor.Core.RegistryMaintenance.RegistryRemovalPlan plan) {
        if (plan.Items.Any(i => i.MachineRegistration is null || i.Help is not null || i.Tree is not null || i.Group is not null || !SystemDoctor.Core.RegistryMaintenance.MachineRegistrationPolicy.IsRule(i.RuleId)))
            throw new IOException(Catalog.MixedReview);
        return new(Catalog.MachineTitle, $"{plan.Items.Count}{Catalog.MachineSummarySuffix}",
            Catalog.MachineAck, Catalog.MachineAction,
            plan.Items.Select(i => new ValueData(ViewModels.RegistryLabels.Name(i.Original), i.Original.Address.DisplayPath, ViewModels.RegistryLabels.Kind(i.Original.Kind),
                ViewModels.RegistryLabels.Data(i.Original) + Environment.NewLine + "Target: " + i.Target + Environment.NewLine + ViewModels.RegistryLabels.Machine(i.MachineRegistration))).ToArray());
    }
    /// <summary>
    /// Same homogeneity check as the removal overload but without the rule test. The summary is
    /// fixed text and the cards have no target line.
    /// </summary>
    static ReviewData MachineReview(SystemDoctor.Core.RegistryMaintenance.RegistryRestorePlan plan) {
        if (plan.Items.Any(i => i.MachineRegistration is null || i.Help is not null || i.Tree is not null || i.Group is not null)) throw new IOException(Catalog.MixedReview);
        return new(Catalog.MachineTitle, Catalog.MachineRestoreSummary, Catalog.MachineAck, Catalog.MachineRestoreAction,
            plan.Items.Select(i => new ValueData(ViewModels.RegistryLabels.Name(i.Original), i.Original.Address.DisplayPath, ViewModels.RegistryLabels.Kind(i.Original.Kind),
                ViewModels.RegistryLabels.Data(i.Original) + Environment.NewLine + ViewModels.RegistryLabels.Machine(i.MachineRegistration))).ToArray());
    }
    /// <summary>
    /// Requires help info on every item and a help-files rule. Names show the raw value name rather
    /// than the label used elsewhere.
    /// </summary>
    static ReviewData HelpReview(SystemDoctor.Core.RegistryMaintenance.RegistryRemovalPlan plan) {
        if (plan.Items.Any(i => i.Help is null || i.Tree is not null || i.Group is not null || !SystemDoctor.Core.RegistryMaintenance.HelpFilesPolicy.IsRule(i.RuleId)))
            throw new IOException(Catalog.MixedReview);
        return new(Catalog.HelpTitle, $"{plan.Items.Count}{Catalog.HelpSummarySuffix}",
            Catalog.HelpAck, Catalog.HelpAction,
            plan.Items.Select(i => new ValueData(i.Original.Address.ValueName, i.Original.Address.DisplayPath, ViewModels.RegistryLabels.Kind(i.Original.Kind),
                ViewModels.RegistryLabels.Data(i.Original) + Environment.NewLine + ViewModels.RegistryLabels.Help(i.Help))).ToArray());
    }
    static ReviewData HelpReview(SystemDoctor.Core.RegistryMaintenance.RegistryRestorePlan plan) {
        if (plan.Items.Any(i => i.Help is null || i.Tree is not null || i.Group is not null)) throw new IOException(Catalog.MixedReview);
        return new(Catalog.HelpTitle, $"{plan.Items.Count}{Catalog.HelpRestoreSummarySuffix}", Catalog.HelpAck, Catalog.HelpRestoreAction,
            plan.Items.Select(i => new ValueData(i.Original.Address.ValueName, i.Original.Address.DisplayPath, ViewModels.RegistryLabels.Kind(i.Original.Kind),
                ViewModels.RegistryLabels.Data(i.Original) + Environment.NewLine + ViewModels.RegistryLabels.Help(i.Help))).ToArray());
    }
    /// <summary>
    /// Precedence matters: a single matching item picks the review kind, and the machine and help
    /// builders then throw if the rest do not match. If nothing matches, a generic values review
    /// flattens each group into all its values. An empty plan also lands here.
    /// </summary>
    public RegistryReviewWindow(SystemDoctor.Core.RegistryMaintenance.RegistryRestorePlan plan) : this(
        plan.Items.Any(i => i.MachineRegistration is not null) ? MachineReview(plan) :
        plan.Items.Any(i => i.Help is not null) ? HelpReview(plan) :
        plan.Items.Any(i => i.Tree is not null) ? TreeReview(plan) :
        plan.Items.Any(i => SystemDoctor.Core.RegistryMaintenance.FileTypesPolicy.IsScope(i.Original.Address)) ? FileTypesReview(plan) :
        plan.Items.Any(i => SystemDoctor.Core.RegistryMaintenance.SoftwarePathsPolicy.Rule(i.Original.Address) is not null) ? SoftwareReview(plan) :
        new(Catalog.ValuesRestoreTitle, Catalog.ValuesRestoreSummary, Catalog.ValuesRestoreAck, Catalog.FileTypesRestoreAction,
            plan.Items.SelectMany(i => i.Group?.Keys.SelectMany(k => k.Values) ?? new[] { i.Original }).Select(Describe).ToArray())) { }
    /// <summary>
    /// Unlike restore, software is chosen only when all items are software rules; otherwise file
    /// types is the default. An empty plan therefore satisfies All and gets the software review.
    /// </summary>
    public RegistryReviewWindow(SystemDoctor.Core.RegistryMaintenance.RegistryRemovalPlan plan) : this(
        plan.Items.Any(i => i.MachineRegistration is not null) ? MachineReview(plan) :
        plan.Items.Any(i => i.Help is not null) ? HelpReview(plan) :
        plan.Items.Any(i => i.Tree is not null) ? TreeReview(plan) :
        plan.Items.All(i => SystemDoctor.Core.RegistryMaintenance.SoftwarePathsPolicy.IsRule(i.RuleId!)) ? SoftwareReview(plan) : FileTypesReview(plan)) { }
    /// <summary>
    /// Counts one unit per item. Its values are the group's values summed over its keys, or 1 for
    /// an ungrouped single value. Example: one group with keys of 3 and 2 values plus one ungrouped
    /// item gives 2 units and 6 values.
    /// </summary>
    static string UnitSummary(IEnumerable<SystemDoctor.Core.RegistryMaintenance.RegistryGroupSnapshot?> groups) {
        var g = groups.ToArray();
        return $"{g.Length}{Catalog.UnitSuffix}{g.Sum(x => x?.Keys.Sum(k => k.Values.Count) ?? 1)}{Catalog.UnitValuesSuffix}";
    }
    /// <summary>
    /// Any rule other than application settings gets the file-types title. Each key line shows
    /// whether its native key path was found.
    /// </summary>
    static ValueData GroupCard(SystemDoctor.Core.RegistryMaintenance.RegistryGroupSnapshot group) {
        var title = group.RuleId == SystemDoctor.Core.RegistryMaintenance.ApplicationSettingsPolicy.RuleId ? Catalog.ApplicationSettingsGroup : Catalog.FileTypesGroup;
        var keyPaths = string.Join(Environment.NewLine, group.Keys.Select(k => k.Address.DisplayPath + Catalog.NativeSuffix + (k.NativeKeyPath is null ? Catalog.NativeKeyMissing : Catalog.NativeKeyFound)));
        return new(title, keyPaths, $"{Catalog.GroupValuesPrefix}{group.Keys.Sum(k => k.Values.Count)}{Catalog.GroupValuesSuffix}", string.Join(Environment.NewLine, group.Keys.SelectMany(k => k.Values).Select(v => v.Address.DisplayPath + @"\" + ViewModels.RegistryLabels.Kind(v.Kind) + Environment.NewLine + ViewModels.RegistryLabels.Data(v))));
    }
    /// <summary>
    /// Grouped items become group cards. Ungrouped file-types rule items get evidence appended to
    /// their data, and other ungrouped items are described plainly. A software suffix is added when
    /// software items are mixed in. Any privacy-purpose item requires the privacy checkbox.
    /// </summary>
    static ReviewData FileTypesReview(SystemDoctor.Core.RegistryMaintenance.RegistryRemovalPlan plan) => new(Catalog.FileTypesTitle,
        UnitSummary(plan.Items.Select(i => i.Group)) + Catalog.FileTypesSummarySuffix + (plan.Items.Any(i => SystemDoctor.Core.RegistryMaintenance.SoftwarePathsPolicy.IsRule(i.RuleId)) ? Catalog.SoftwareCombinedSuffix : ""), Catalog.FileTypesAck,
        Catalog.CandidateAction, plan.Items.Select(i => i.Group is null ? i.RuleId == SystemDoctor.Core.RegistryMaintenance.FileTypesPolicy.RuleId ? Describe(i.Original) with { Data = Describe(i.Original).Data + Environment.NewLine + ViewModels.RegistryLabels.FileTypesEvidence(i) } : Describe(i.Original) : GroupCard(i.Group)).ToArray(),
        RequiresPrivacyConsent: plan.Items.Any(i => i.Purpose == SystemDoctor.Core.RegistryMaintenance.RegistryPurpose.Privacy));
    /// <summary>
    /// Software detection here goes by value address, not rule id. No evidence lines and no privacy
    /// consent are added.
    /// </summary>
    static ReviewData FileTypesReview(SystemDoctor.Core.RegistryMaintenance.RegistryRestorePlan plan) => new(Catalog.FileTypesRestoreTitle,
        UnitSummary(plan.Items.Select(i => i.Group)) + Catalog.FileTypesRestoreSummarySuffix + (plan.Items.Any(i => SystemDoctor.Core.RegistryMaintenance.SoftwarePathsPolicy.Rule(i.Original.Address) is not null) ? Catalog.SoftwareCombinedSuffix : "") + Catalog.FileTypesRestoreFooter, Catalog.FileTypesRestoreAck,
        Catalog.FileTypesRestoreAction,
        plan.Items.Select(i => i.Group is null ? Describe(i.Original) : GroupCard(i.Group)).ToArray());
    /// <summary>
    /// Groups are flattened to their values. Each value under a software rule gets the owning
    /// item's target state, so all values from one group show the same state.
    /// </summary>
    static ReviewData SoftwareReview(SystemDoctor.Core.RegistryMaintenance.RegistryRemovalPlan plan) => new(Catalog.SoftwareTitle,
        SoftwareNotice, Catalog.SoftwareAck, Catalog.CandidateAction,
        plan.Items.SelectMany(i => (i.Group?.Keys.SelectMany(k => k.Values) ?? new[] { i.Original }).Select(v => { var d = Describe(v); return SystemDoctor.Core.RegistryMaintenance.SoftwarePathsPolicy.Rule(v.Address) is null ? d : d with { Data = $"{d.Data}{Environment.NewLine}{Catalog.TargetStatePrefix}{i.State}" }; })).ToArray(),
        RequiresPrivacyConsent: plan.Items.Any(i => i.Purpose == SystemDoctor.Core.RegistryMaintenance.RegistryPurpose.Privacy));
    /// <summary>
    /// Flattened like the removal review but without target states or privacy consent.
    /// </summary>
    static ReviewData SoftwareReview(SystemDoctor.Core.RegistryMaintenance.RegistryRestorePlan plan) => new(Catalog.SoftwareRestoreTitle,
        SoftwareNotice + Catalog.SoftwareRestoreNotice, Catalog.SoftwareRestoreAck, Catalog.FileTypesRestoreAction,
        plan.Items.SelectMany(i => i.Group?.Keys.SelectMany(k => k.Values) ?? new[] { i.Original }).Select(Describe).ToArray());
    /// <summary>
    /// InitializeComponent runs first so the named checkboxes and bindings exist before DataContext
    /// is set.
    /// </summary>
    RegistryReviewWindow(ReviewData data) {
        InitializeComponent(); DataContext = data;
        Infrastructure.WindowSizing.Attach(this, 700, 690, 550, 360);
    }
    /// <summary>
    /// One card per node across all trees. The server-state line comes from the first candidate
    /// whose tree root id matches, if candidates were passed. Otherwise COM-component trees get the
    /// verifiable notice and other trees get an empty line. Restore passes no candidates.
    /// </summary>
    static ValueData[] TreeValues(IEnumerable<SystemDoctor.Core.RegistryMaintenance.RegistryTreeSnapshot> trees, Refs? candidates = null)
        => trees.SelectMany(t => t.Nodes.Select(n => new ValueData(
            Catalog.TreeKey, t.Root.DisplayPath + @"\" + n.RelativePath,
            $"{n.Values.Count}{Catalog.TreeValuesSuffix}",
            $"{Catalog.TreeNative}{n.NativeKeyPath}{Environment.NewLine}Permissions: {ViewModels.RegistryLabels.Security(n.Security)}{Environment.NewLine}{(candidates?.FirstOrDefault(c => c.Tree?.Root.Id == t.Root.Id) is { } c ? ViewModels.RegistryLabels.ServerStates(c) : t.RuleId == SystemDoctor.Core.RegistryMaintenance.ComComponentsPolicy.Rule ? Catalog.ServerVerifiable : "")}{Environment.NewLine}{string.Join(Environment.NewLine, n.Values.Select(v => v.Address.DisplayPath + @"\" + ViewModels.RegistryLabels.Kind(v.Kind) + @"\" + ViewModels.RegistryLabels.Data(v)))}"))).ToArray();
    /// <summary>
    /// The summary is built from item, node and value totals, with a null tree counting as 0. The
    /// card list then throws for any item without a tree, so a plan that mixes tree and non-tree
    /// items fails. Tree consent is always required.
    /// </summary>
    static ReviewData TreeReview(SystemDoctor.Core.RegistryMaintenance.RegistryRemovalPlan plan) => new(Catalog.TreeTitle,
        $"{plan.Items.Count}{Catalog.TreeKeysSuffix}{plan.Items.Sum(i => i.Tree?.Nodes.Count ?? 0)}{Catalog.TreeNodesSuffix}{plan.Items.Sum(i => i.Tree?.Nodes.Sum(n => n.Values.Count) ?? 0)}{Catalog.UnitValuesSuffix}" +
            (plan.Items.Any(i => i.RuleId == SystemDoctor.Core.RegistryMaintenance.ComComponentsPolicy.Rule) ? Catalog.TreeComServersSuffix : "") + Catalog.TreeFooter,
        Catalog.TreeAck, Catalog.TreeAction,
        TreeValues(plan.Items.Select(i => i.Tree ?? throw new InvalidOperationException(Catalog.TreeReviewInvariant)), plan.Items),
        RequiresTreeConsent: true);
    static ReviewData TreeReview(SystemDoctor.Core.RegistryMaintenance.RegistryRestorePlan plan) => new(Catalog.RestoreTitle,
        Catalog.RestoreSummary, Catalog.RestoreAck, Catalog.RestoreAction,
        TreeValues(plan.Items.Select(i => i.Tree ?? throw new InvalidOperationException(Catalog.TreeReviewInvariant))), RequiresTreeConsent: true);
    /// <summary>
    /// File-types scope is checked before software rules, so an address matching both gets only the
    /// file-types label.
    /// </summary>
    static ValueData Describe(Sv value) => new(ViewModels.RegistryLabels.Name(value), value.Address.DisplayPath, ViewModels.RegistryLabels.Kind(value.Kind), ViewModels.RegistryLabels.Data(value) + (SystemDoctor.Core.RegistryMaintenance.FileTypesPolicy.IsScope(value.Address) ? Environment.NewLine + ViewModels.RegistryLabels.FileTypes(value) : SystemDoctor.Core.RegistryMaintenance.SoftwarePathsPolicy.Rule(value.Address) is not null ? Environment.NewLine + ViewModels.RegistryLabels.Software(value) : ""));
    /// <summary>
    /// IsChecked is compared with true so a null third state counts as unchecked. The extra
    /// checkboxes matter only when the review's flags require them.
    /// </summary>
    void AcknowledgmentChanged(object sender, RoutedEventArgs args) =>
        ConfirmAction.IsEnabled = DataContext is ReviewData v && Acknowledgment.IsChecked == true && (!v.RequiresTreeConsent || TreeAcknowledgment.IsChecked == true) && (!v.RequiresPrivacyConsent || PrivacyAcknowledgment.IsChecked == true);
    /// <summary>
    /// Checks the same gate again instead of trusting the button state. When the window is shown
    /// with ShowDialog, setting DialogResult closes it and returns true to the caller.
    /// </summary>
    void ConfirmClick(object sender, RoutedEventArgs args) {
        var v = DataContext as ReviewData;
        // && binds tighter than ||, so each consent test applies only when its flag is set.
        if (v is null || Acknowledgment.IsChecked != true || v.RequiresTreeConsent && TreeAcknowledgment.IsChecked != true || v.RequiresPrivacyConsent && PrivacyAcknowledgment.IsChecked != true) return;
        DialogResult = true;
    }
}
