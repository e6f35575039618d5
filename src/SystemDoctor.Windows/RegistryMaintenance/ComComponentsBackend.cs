namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>
/// All Users COM class registrations (Classes\CLSID) with only direct servers, through ContextMenuBackend's COM kind. A restore is
/// checked again against the other hive and view and against the exclusions of the moment.
/// </summary>
public sealed class ComComponentsBackend : ContextMenuKindBackend
{
    public ComComponentsBackend(bool administratorManager, Func<IReadOnlyList<string>> exclusions) : base(administratorManager, exclusions) => inner.SetComKind();

    public override void ValidateRestore(Core.RegistryMaintenance.RegistryTreeSnapshot expected) => inner.ValidateComRestore(expected);
}
