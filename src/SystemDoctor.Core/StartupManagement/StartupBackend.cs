/*
 * Defines what a startup backend exposes (scanning, validation, opening sessions), the record
 * holding a scan's results, and a check that accepts only registry values under the Run key.
 */
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Core.StartupManagement;

public sealed record StartupScan(DateTime CreatedUtc, string ProfileId, IReadOnlyList<StartupEntry> Items)
{
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public interface IStartupBackend
{
    string ProfileId { get; }
    /// <summary>
    /// Unless a backend overrides these defaults, it is user-scoped, read-only and reports no
    /// warnings.
    /// </summary>
    bool MachineScope => false;
    bool CanMutate => false;
    IReadOnlyList<string> Warnings => Array.Empty<string>();
    Task<IReadOnlyList<StartupEntry>> ScanAsync(CancellationToken token);
    bool Validate(RegistryValueSnapshot value);
    IStartupSession Open(RegistryAddress address);
}

public static class StartupPolicy
{
    /// <summary>
    /// Any null address, key path, name or data yields false. The hive is swapped to CurrentUser
    /// before RegistryPolicy.IsSupported, so an allowed LocalMachine value gets the same check as
    /// its per-user counterpart.
    /// </summary>
    public static bool IsSupported(RegistryValueSnapshot? value, bool allowMachine = false) =>
        value?.Address?.KeyPath is not null && value.Address.ValueName is not null && value.Data is not null &&
        (value.Address.Hive is RegistryHiveScope.CurrentUser || allowMachine && value.Address.Hive is RegistryHiveScope.LocalMachine) &&
        value.Address.KeyPath.Equals(@"Software\Microsoft\Windows\CurrentVersion\Run", StringComparison.OrdinalIgnoreCase) &&
        RegistryPolicy.IsSupported(value.Address with { Hive = RegistryHiveScope.CurrentUser }) &&
        RegistryPolicy.TryTarget(value, out _, out _);
}
