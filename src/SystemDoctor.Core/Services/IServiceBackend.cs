/*
 * Service backend with a mutation flag, a machine id, an asynchronous scan and sessions opened by
 * name.
 */
namespace SystemDoctor.Core.Services;

public interface IServiceBackend
{
    bool CanMutate { get; }
    string MachineId { get; }
    Task<ServiceScan> ScanAsync(CancellationToken token = default);
    IServiceSession Open(string name, bool writable);
}
