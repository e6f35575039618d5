using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>
/// Per-machine Programs and Features entries (HKLM Uninstall) without subkeys, through ContextMenuBackend's uninstaller kind. A restore
/// is checked again against the protected targets and the exclusions of the moment.
/// </summary>
public sealed class UninstallerBackend : IRegistryBackend, IRegistryTreeBackend
{
    private readonly ContextMenuBackend inner;

    public UninstallerBackend(bool administratorManager, Func<IReadOnlyList<string>> exclusions)
    {
        inner = new ContextMenuBackend(administratorManager) { RestoreExclusions = exclusions };
        inner.SetUninstallerKind();
    }

    public string ProfileId => inner.ProfileId;
    public RegistryAccess CheckAccess() => inner.CheckAccess();
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) => inner.ScanAsync(exclusions, token);
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, bool includePrivacy, IProgress<RegistryCoverage>? progress, CancellationToken token = default) =>
        inner.ScanAsync(exclusions, includePrivacy, progress!, token);
    public RegistryCandidate Inspect(RegistryValueSnapshot value, IReadOnlyList<string> exclusions) => inner.Inspect(value, exclusions);
    public IRegistryValueSession Open(RegistryAddress address, bool writable) => inner.Open(address, writable);
    public RegistryCandidate InspectTree(RegistryTreeSnapshot expected, IReadOnlyList<string> exclusions) => inner.InspectTree(expected, exclusions);
    public IRegistryTreeSession OpenTree(RegistryTreeSnapshot expected, bool writable) => inner.OpenTree(expected, writable);
    public void ValidateRestore(RegistryTreeSnapshot expected) => inner.ValidateUninstallerRestore(expected);
}
