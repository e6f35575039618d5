/*
 * Coordinates service scans, backup reads, restore planning and the two mutating operations over
 * an injected backend and backup repository. Read-only calls either pass straight through or run
 * on the thread pool. PrepareRestoreAsync reads each backup, checks that it belongs to this
 * machine, opens the live service and validates it before freezing both snapshots into a plan.
 * DisableAsync and RestoreAsync check rights and plan age before queuing on one semaphore, so only
 * one mutation runs at a time per instance. Complete records the final backup state and turns an
 * expected recording failure into a flag on the outcome.
 */
namespace SystemDoctor.Core.Services;

public sealed partial class ServiceMaintenanceService : IServiceMaintenance
{
    private readonly IServiceBackend backend;
    private readonly ServiceBackupRepository backups;
    /// <summary>
    /// Single-slot gate shared by DisableAsync and RestoreAsync; a second caller waits until the
    /// first releases it.
    /// </summary>
    private readonly SemaphoreSlim mutation = new(1, 1);
    public ServiceMaintenanceService(IServiceBackend backend, ServiceBackupRepository backups)
    { this.backend = backend; this.backups = backups; }
    public bool CanMutate => backend.CanMutate;
    public Task<ServiceScan> ScanAsync(CancellationToken token = default) => backend.ScanAsync(token);
    public Task<ServiceBackupRead> ReadBackupsAsync(CancellationToken token = default) => Task.Run(() => backups.ReadAll(token), token);
    public Task<ServiceRestorePlan> PrepareRestoreAsync(IReadOnlyList<Guid> ids, CancellationToken token = default) => Task.Run(() =>
    {
        var items = new List<ServiceRestoreItem>();
        // Distinct drops repeated ids, so each backup appears in the plan once; any id that fails
        // a check throws and no plan is returned.
        foreach (var id in ids.Distinct())
        {
            token.ThrowIfCancellationRequested();
            var record = backups.Read(id);
            RequireMachine(record);
            // The session is disposed at the end of each loop iteration, before the next id is
            // read.
            using var session = backend.Open(record.Original.Name, false);
            var current = session.Read();
            ServiceSafetyPolicy.RequireRestore(record, current);
            items.Add(new(record.Id, record.Checksum, record.Original.Freeze(), current.Freeze()));
        }
        return new ServiceRestorePlan(Guid.NewGuid(), DateTime.UtcNow, Array.AsReadOnly(items.ToArray()));
    }, token);
    public async Task<ServiceOperationReport> DisableAsync(ServiceDisablePlan plan, CancellationToken token = default)
    {
        RequireMutation();
        // Freshness is checked before waiting on the gate, so a stale plan fails without queuing,
        // but time spent waiting is not checked again.
        ServicePlans.RequireFresh(plan.CreatedUtc, DateTime.UtcNow);
        await mutation.WaitAsync(token).ConfigureAwait(false);
        // The wait sits outside the try because a cancelled WaitAsync never took the gate; once
        // taken, the finally releases it even if the work throws or is cancelled.
        try { return await Task.Run(() => Disable(plan, token), token).ConfigureAwait(false); }
        finally { mutation.Release(); }
    }
    public async Task<ServiceOperationReport> RestoreAsync(ServiceRestorePlan plan, CancellationToken token = default)
    {
        RequireMutation();
        ServicePlans.RequireFresh(plan.CreatedUtc, DateTime.UtcNow);
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try { return await Task.Run(() => Restore(plan, token), token).ConfigureAwait(false); }
        finally { mutation.Release(); }
    }
    /// <summary>
    /// Any action state without a mapping is stored as NotPerformed. Only errors that
    /// ServiceErrors.Expected accepts are absorbed: the message gets a suffix and the outcome's
    /// last flag is set, while other errors propagate. Without a record, the id comes from knownId.
    /// </summary>
    private ServiceOutcome Complete(ServiceBackupRecord? record, string name, ServiceActionState state, ServiceSnapshot? observed, string message, Guid? knownId = null)
    {
        var backupNotRecorded = false;
        if (record is not null)
        {
            try { backups.Update(record, state switch { ServiceActionState.Disabled => ServiceBackupState.Disabled, ServiceActionState.Restored => ServiceBackupState.Restored, ServiceActionState.RecoveryRequired => ServiceBackupState.RecoveryRequired, _ => ServiceBackupState.NotPerformed }, observed, message); }
            catch (Exception ex) when (ServiceErrors.Expected(ex))
            {
                backupNotRecorded = true;
                message += " Final backup state was not recorded: " + ex.Message;
            }
        }
        return new(name, record?.Id ?? knownId, state, observed, message, backupNotRecorded);
    }
    private void RequireMutation()
    { if (!backend.CanMutate) throw new UnauthorizedAccessException("Service mutation requires administrator rights and a trusted location."); }
    private void RequireMachine(ServiceBackupRecord record)
    { if (record.MachineId != backend.MachineId) throw new IOException("This backup belongs to another machine."); }
    private static void RequireIdentity(ServiceSnapshot expected, ServiceSnapshot current)
    {
        // Unreadable current metadata counts as a changed identity, so such a service never
        // passes.
        if (!current.MetadataAvailable || expected.IdentityFingerprint != current.IdentityFingerprint)
            throw new IOException("Service identity changed before the action could proceed.");
    }
}
