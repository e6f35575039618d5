using SystemDoctor.Core.Inventory;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Services;
using SystemDoctor.Core.Shortcuts;
using SystemDoctor.Core.StartupManagement;
using StartupEntry = SystemDoctor.Core.Inventory.StartupEntry;

namespace SystemDoctor.Windows.Inventory;

// The Overview's lists, read through the job backends: services (the SCM backend), shortcuts (the shortcut scan,
// every inspected shortcut with its reason), startup (the Run values of the Startup page) and registry (the Registry page's scan).
public sealed partial class SystemInventoryCollector(IServiceBackend services, IShortcutMaintenance shortcuts, IStartupBackend startup, IRegistryMaintenance registry) : ISystemInventory
{
    /// <summary>
    /// Each reader maps its backend's scan into display rows and passes the backend's warnings
    /// through unchanged.
    /// </summary>
    public async Task<InventoryResult<ServiceEntry>> ReadServicesAsync(CancellationToken token)
    {
        var scan = await services.ScanAsync(token);
        // Delayed auto-start shows as a " (delayed)" suffix on the start mode. The reason comes
        // from ServiceSafetyPolicy.
        return new([.. scan.Services.Select(s => new ServiceEntry(s.Name, s.DisplayName, s.State.ToString(),
            s.StartMode + (s.DelayedAutoStart ? " (delayed)" : ""), ServiceSafetyPolicy.Evaluate(s).Reason))], scan.Warnings);
    }

    public async Task<InventoryResult<ShortcutFinding>> ReadShortcutsAsync(CancellationToken token)
    {
        var scan = await shortcuts.ScanAsync([], token);
        return new([.. scan.Items.Select(c => new ShortcutFinding(c.Path, c.Target, c.Reason))], scan.Warnings);
    }

    public async Task<InventoryResult<StartupEntry>> ReadStartupAsync(CancellationToken token)
    {
        var items = await startup.ScanAsync(token);
        // A notice, when present, replaces the enabled state. Warnings are read from the backend
        // after the scan has run.
        return new([.. items.Select(e => new StartupEntry(e.Name, e.Original.Address.DisplayPath, e.Command, e.Notice ?? e.EnabledState))], startup.Warnings);
    }

    public async Task<InventoryResult<RegistryFinding>> ReadRegistryAsync(CancellationToken token)
    {
        var scan = await registry.ScanAsync([], token);
        return new([.. scan.Items.Select(c => new RegistryFinding(RegistryRules.CategoryName(c), c.Original.Address.KeyPath, c.Original.Address.ValueName, c.Target, c.State.ToString()))], scan.Warnings);
    }
}
