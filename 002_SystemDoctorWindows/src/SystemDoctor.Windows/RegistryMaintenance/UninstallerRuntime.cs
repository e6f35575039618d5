using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

public static class UninstallerRuntime
{
    public static IRegistryMaintenance Create(Func<IReadOnlyList<string>> exclusions)
        => new UninstallerMaintenance(new UninstallerBackend(false, exclusions),
            new ContextMenuStorage(RegistryTreeKind.LocalMachine));
    public static string Operator => ContextMenuRuntime.Operator;
}
