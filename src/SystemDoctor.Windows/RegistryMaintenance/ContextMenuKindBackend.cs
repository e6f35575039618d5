/*
 * Wraps one ContextMenuBackend and forwards every value, tree, scan and access call to it, so a
 * subclass only supplies its own restore check. The exclusions are passed as a delegate rather
 * than a list, which lets the inner backend fetch them whenever it needs them.
 */
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>One tree kind of ContextMenuBackend (COM classes, uninstall entries) as a backend of its own; the kind's restore check
/// runs again against the exclusions of the moment.</summary>
public abstract class ContextMenuKindBackend : IRegistryBackend, IRegistryTreeBackend
{
    /// <summary>
    /// Protected so that a subclass's ValidateRestore can reach the wrapped backend.
    /// </summary>
    protected readonly ContextMenuBackend inner;

    protected ContextMenuKindBackend(bool administratorManager, Func<IReadOnlyList<string>> exclusions) =>
        inner = new ContextMenuBackend(administratorManager) { RestoreExclusions = exclusions };

    public string ProfileId => inner.ProfileId;
    public RegistryAccess CheckAccess() => inner.CheckAccess();
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) => inner.ScanAsync(exclusions, token);
    /// <summary>
    /// The progress argument is passed on unchanged even when it is null; the null-forgiving
    /// operator only quiets the nullability check.
    /// </summary>
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, bool includePrivacy, IProgress<RegistryCoverage>? progress, CancellationToken token = default) =>
        inner.ScanAsync(exclusions, includePrivacy, progress!, token);
    public RegistryCandidate Inspect(RegistryValueSnapshot value, IReadOnlyList<string> exclusions) => inner.Inspect(value, exclusions);
    public IRegistryValueSession Open(RegistryAddress address, bool writable) => inner.Open(address, writable);
    public RegistryCandidate InspectTree(RegistryTreeSnapshot expected, IReadOnlyList<string> exclusions) => inner.InspectTree(expected, exclusions);
    public IRegistryTreeSession OpenTree(RegistryTreeSnapshot expected, bool writable) => inner.OpenTree(expected, writable);
    /// <summary>
    /// Each concrete kind decides what a restored tree must satisfy.
    /// </summary>
    public abstract void ValidateRestore(RegistryTreeSnapshot expected);
}
