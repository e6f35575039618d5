using SystemDoctor.Core.Inventory;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Services;
using SystemDoctor.Core.Shortcuts;

namespace SystemDoctor.Windows.Inventory;

// The Overview's lists, read through the job backends: services (the SCM backend), shortcuts (the shortcut scan,
// every inspected shortcut with its reason) and registry (the Registry page's scan). Startup has no backend in the build yet: its list stays empty.
public sealed partial class SystemInventoryCollector(IServiceBackend services, IShortcutMaintenance shortcuts, IRegistryMaintenance registry) : ISystemInventory
{
    public async Task<InventoryResult<ServiceEntry>> ReadServicesAsync(CancellationToken token)
    {
        var scan = await services.ScanAsync(token);
        return new([.. scan.Services.Select(s => new ServiceEntry(s.Name, s.DisplayName, s.State.ToString(),
            s.StartMode + (s.DelayedAutoStart ? " (delayed)" : ""), ServiceSafetyPolicy.Evaluate(s).Reason))], scan.Warnings);
    }

    public async Task<InventoryResult<ShortcutFinding>> ReadShortcutsAsync(CancellationToken token)
    {
        var scan = await shortcuts.ScanAsync([], token);
        return new([.. scan.Items.Select(c => new ShortcutFinding(c.Path, c.Target, c.Reason))], scan.Warnings);
    }

    public Task<InventoryResult<StartupEntry>> ReadStartupAsync(CancellationToken token) => Task.FromResult(new InventoryResult<StartupEntry>([], []));

    public async Task<InventoryResult<RegistryFinding>> ReadRegistryAsync(CancellationToken token)
    {
        var scan = await registry.ScanAsync([], token);
        return new([.. scan.Items.Select(c => new RegistryFinding(RegistryRules.CategoryName(c), c.Original.Address.KeyPath, c.Original.Address.ValueName, c.Target, c.State.ToString()))], scan.Warnings);
    }
}
