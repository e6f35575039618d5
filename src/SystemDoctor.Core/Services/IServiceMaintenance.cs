/*
 * Service maintenance surface: scan, read backups, turn Guid ids into a restore plan with
 * PrepareRestoreAsync, then pass that plan to RestoreAsync. DisableAsync takes its own plan. Each
 * call is asynchronous and cancellable.
 */
namespace SystemDoctor.Core.Services;

public interface IServiceMaintenance
{
    bool CanMutate { get; }
    Task<ServiceScan> ScanAsync(CancellationToken token = default);
    Task<ServiceBackupRead> ReadBackupsAsync(CancellationToken token = default);
    Task<ServiceRestorePlan> PrepareRestoreAsync(IReadOnlyList<Guid> ids, CancellationToken token = default);
    Task<ServiceOperationReport> DisableAsync(ServiceDisablePlan plan, CancellationToken token = default);
    Task<ServiceOperationReport> RestoreAsync(ServiceRestorePlan plan, CancellationToken token = default);
}
