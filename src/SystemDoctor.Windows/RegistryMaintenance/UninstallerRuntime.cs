/*
 * Creates uninstaller registry maintenance from a backend given caller exclusions, with
 * uninstaller-tree storage and the context-menu operator.
 */
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

public static class UninstallerRuntime
{
    public static IRegistryMaintenance Create(Func<IReadOnlyList<string>> exclusions)
        => new UninstallerMaintenance(new UninstallerBackend(true, exclusions),
            new ContextMenuStorage(RegistryTreeKind.Uninstaller));
    public static string Operator => ContextMenuRuntime.Operator;
}
