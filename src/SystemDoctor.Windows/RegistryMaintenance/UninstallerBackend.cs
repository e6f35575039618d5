namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>
/// Per-machine Programs and Features entries (HKLM Uninstall) without subkeys, through ContextMenuBackend's uninstaller kind. A restore
/// is checked again against the protected targets and the exclusions of the moment.
/// </summary>
public sealed class UninstallerBackend : ContextMenuKindBackend
{
    /// <summary>
    /// The uninstaller kind is set once here, before any other call can reach inner through this
    /// backend.
    /// </summary>
    public UninstallerBackend(bool administratorManager, Func<IReadOnlyList<string>> exclusions) : base(administratorManager, exclusions) => inner.SetUninstallerKind();

    public override void ValidateRestore(Core.RegistryMaintenance.RegistryTreeSnapshot expected) => inner.ValidateUninstallerRestore(expected);
}
