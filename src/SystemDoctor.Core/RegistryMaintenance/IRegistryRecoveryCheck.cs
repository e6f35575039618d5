/*
 * Asynchronously checks recovery for a list of Guid ids and returns a report.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public interface IRegistryRecoveryCheck
{
    Task<RegistryOperationReport> CheckRecoveryAsync(IReadOnlyList<Guid> ids, CancellationToken token = default);
}
