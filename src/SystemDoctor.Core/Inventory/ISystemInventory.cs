/*
 * Reads the system inventory asynchronously: one overview, then separate startup, service,
 * registry and shortcut reads, each cancellable and returning its own InventoryResult.
 */
namespace SystemDoctor.Core.Inventory;

public interface ISystemInventory
{
    Task<SystemOverview> ReadOverviewAsync(CancellationToken token);
    Task<InventoryResult<StartupEntry>> ReadStartupAsync(CancellationToken token);
    Task<InventoryResult<ServiceEntry>> ReadServicesAsync(CancellationToken token);
    Task<InventoryResult<RegistryFinding>> ReadRegistryAsync(CancellationToken token);
    Task<InventoryResult<ShortcutFinding>> ReadShortcutsAsync(CancellationToken token);
}
