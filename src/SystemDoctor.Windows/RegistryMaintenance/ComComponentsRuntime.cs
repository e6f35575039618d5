/*
 * Builds the COM-component maintenance service from a COM backend and a backup repository kept in
 * the COM-component backup folder, and reuses the context-menu operator label.
 */
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>Creates the COM-component backup and cleanup service.</summary>
public static class ComComponentsRuntime
{
    public static string Operator => ContextMenuRuntime.Operator;

    public static IRegistryMaintenance Create(Func<IReadOnlyList<string>> exclusions)
    {
        // The exclusions delegate is handed to the backend as is, not evaluated here.
        var backend = new ComComponentsBackend(true, exclusions);
        var repository = new RegistryBackupRepository(new ContextMenuStorage(RegistryTreeKind.ComComponents), RegistryTreeKind.ComComponents);
        return new RegistryMaintenanceService(backend, repository, null, true);
    }
}
