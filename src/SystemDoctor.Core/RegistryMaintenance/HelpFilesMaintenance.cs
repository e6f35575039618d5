/*
 * Wraps a help-files registry backend and a backup repository behind async operations that check
 * access, scan, read backups, remove, restore and check recovery. Each scan clears a shared table
 * and fills it with a hash for every removable candidate that has help data; Issued compares a
 * candidate against that table to reject plans from an older scan. The three mutating operations
 * check freshness, profile and write access once before and again after taking a single-slot
 * semaphore, so only one runs at a time. Complete turns an action state into a backup-record state
 * and appends record-update errors to the outcome message.
 */
using System.Collections.Generic;
using System.Linq;

namespace SystemDoctor.Core.RegistryMaintenance;

public sealed partial class HelpFilesMaintenance : IRegistryMaintenance, IRegistryBackupPaging, IRegistryRecoveryCheck
{
    private IHelpFilesBackend backend;
    private HelpFilesRepository records;
    private TimeProvider? clock;
    private Func<bool>? isReady;
    /// <summary>
    /// Has a single slot, so remove, restore and recovery checks run one at a time.
    /// </summary>
    private readonly SemaphoreSlim mutation = new(1, 1);
    /// <summary>
    /// Maps a unit id to its hash, ignoring case. Every read and write locks on this dictionary.
    /// </summary>
    private readonly Dictionary<string, string> issued = new(StringComparer.OrdinalIgnoreCase);
    public HelpFilesMaintenance(IHelpFilesBackend backend, HelpFilesRepository repository, TimeProvider? time = null, Func<bool>? ready = null)
    {
        this.backend = backend;
        records = repository;
        clock = time;
        isReady = ready;
        BackupPageCount = 1;
        BackupPageNotice = RegistryMessages.BackupPagesOmitted;
    }

    /// <summary>
    /// Uses the system clock when no TimeProvider was given.
    /// </summary>
    private DateTime UtcNow => (clock ?? TimeProvider.System).GetUtcNow().UtcDateTime;
    public int BackupPage { get; set; }

    public int BackupPageCount { get; private set; }

    public string BackupPageNotice { get; private set; }

    public Task<RegistryAccess> ReadAccessAsync(CancellationToken token = default) =>
        Task.Run(Access, token);

    private RegistryAccess Access()
    {
        // A null delegate yields null, and null == false is false, so a missing delegate counts as
        // ready. Only an explicit false reports busy.
        if (isReady?.Invoke() == false) return new RegistryAccess(false, RegistryMessages.Busy, null);
        return backend.CheckAccess();
    }

    public Task<RegistryScan> ScanAsync(
        IReadOnlyList<string> exclusions,
        CancellationToken token = default
    ) => ScanAsync(exclusions, false, null, token);

    public Task<RegistryScan> ScanAsync(
        IReadOnlyList<string> exclusions,
        bool privacy,
        CancellationToken token = default
    ) => ScanAsync(exclusions, privacy, null, token);

    public Task<RegistryScan> ScanAsync(
        IReadOnlyList<string> exclusions,
        bool privacy,
        IProgress<RegistryCoverage>? progress,
        CancellationToken token = default
    )
    {
        return Task.Run(() =>
        {
            // Clearing first means a plan built from an earlier scan can no longer match once a
            // new scan starts.
            lock (issued) issued.Clear();
            RegistryScan raw = backend.Scan([.. exclusions], progress, token);
            RegistryScan result = raw with {
                Items = Array.AsReadOnly([.. raw.Items.Select(item => item.Freeze())])
            };
            // The hash covers the scan's finish time, the profile and the frozen item. A plan
            // therefore matches only the exact scan result that produced it.
            lock (issued)
                foreach (RegistryCandidate item in result.Items.Where(i => i.CanRemove && i.Help is not null))
                    issued[item.UnitId] = RegistryHash.Of(new { Stamp = result.FinishedUtc, Profile = backend.ProfileId, item });
            return result;
        }, token);
    }

    public Task<RegistryBackupRead> ReadBackupsAsync(CancellationToken token = default) =>
        Task.Run(() =>
        {
            RegistryBackupRead read = records.Read(token);
            return read with { Entries = Array.AsReadOnly(
                [.. read.Entries.Select(i => i with {
                    Original = i.Original.Freeze(),
                    Help = i.Help?.Freeze()
                })]
            ) };
        }, token);

    /// <summary>
    /// Throws IOException if the profile has changed or write access is denied. Freshness of the
    /// stamp is checked against the current clock.
    /// </summary>
    private void Request(DateTime stamp, string profile)
    {
        RegistryPolicy.RequireFresh(stamp, UtcNow);
        if (profile != backend.ProfileId) throw new IOException(RegistryMessages.OperationProfileChanged);
        RegistryAccess access = Access();
        if (!access.CanWrite) throw new IOException(access.Message);
    }

    private void Original(HelpFilesRecord r)
    {
        // Rejects a backup taken under another profile or on another machine, or one whose
        // synthetic flag differs from the backend's fixture mode.
        if (r.Profile != backend.ProfileId ||
            r.Machine != Environment.MachineName ||
            r.Original.Synthetic != backend.FixtureMode)
            throw new IOException(RegistryMessages.BackupUnrelated);
        HelpFilesPolicy.ValidateSnapshot(r.Original);
    }

    private void Issued(RegistryCandidate item, DateTime stamp, string profile)
    {
        lock (issued)
        {
            // A missing entry and a changed item both end as PlanStale.
            if (!issued.TryGetValue(item.UnitId, out string? seen) ||
                seen != RegistryHash.Of(new { Stamp = stamp, Profile = profile, item }))
                throw new IOException(RegistryMessages.PlanStale);
        }
    }

    public async Task<RegistryOperationReport> RemoveAsync(
        RegistryRemovalPlan plan,
        IReadOnlyList<string> exclusions,
        CancellationToken token = default
    )
    {
        // The items and exclusions are copied and frozen before any await, so later changes by the
        // caller cannot reach the work.
        plan = plan with { Items = [.. plan.Items.Select(i => i.Freeze())] };
        exclusions = [.. exclusions];
        string profile = backend.ProfileId;
        // Fails fast before waiting for the semaphore. The check is repeated inside because time,
        // profile or access may change during the wait.
        Request(plan.CreatedUtc, profile);
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Task.Run gets CancellationToken.None, so once the semaphore is held the work always
            // starts and the finally block releases it. The token still reaches Remove.
            return await Task.Run(() => {
                Request(plan.CreatedUtc, profile);
                return Remove(plan, exclusions, profile, token);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            mutation.Release();
        }
    }

    public async Task<RegistryOperationReport> RestoreAsync(RegistryRestorePlan plan, CancellationToken token = default)
    {
        // Freezes each item's original snapshot and its optional help data before the semaphore
        // wait.
        plan = plan with
        {
            Items = [.. plan.Items.Select(i => i with {
                Original = i.Original.Freeze(), Help = i.Help?.Freeze()
            })]
        };
        string profile = backend.ProfileId;
        Request(plan.CreatedUtc, profile);
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() => {
                Request(plan.CreatedUtc, profile);
                return Restore(plan, profile, token);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            mutation.Release();
        }
    }

    public async Task<RegistryOperationReport> CheckRecoveryAsync(
        IReadOnlyList<Guid> ids,
        CancellationToken token = default
    )
    {
        ids = [.. ids];
        string profile = backend.ProfileId;
        // There is no plan timestamp here, so the current time is passed as the stamp.
        Request(UtcNow, profile);
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Unlike remove and restore, this run receives the token, so a cancellation can stop
            // the check before it starts.
            return await Task.Run(() =>
            {
                Request(UtcNow, profile);
                return CheckRecovery(ids, token);
            }, token).ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    private RegistryOutcome Complete(HelpFilesRecord? record, RegistryAddress address, RegistryActionState state, string message, Guid? id = null)
    {
        bool recordUpdateFailed = false;
        if (record is not null)
        {
            try
            {
                if (record.Profile != backend.ProfileId) throw new IOException(RegistryMessages.RecordProfileSwitch);
                // Any state not listed, such as a failure, is recorded as NotPerformed.
                RegistryBackupState next = state switch {
                    RegistryActionState.Removed => RegistryBackupState.Removed,
                    RegistryActionState.Restored => RegistryBackupState.Restored,
                    RegistryActionState.RecoveryRequired => RegistryBackupState.RecoveryRequired,
                    _ => RegistryBackupState.NotPerformed
                };
                records.Update(record, next, message);
            }
            catch (Exception ex) when (RegistryErrors.Expected(ex))
            {
                recordUpdateFailed = true;
                message += RegistryMessages.RecordIssueSuffix + ex.Message;
            }
        }
        // Prefers the record's id and falls back to the id argument when there is no record.
        return new RegistryOutcome(address, record?.Id ?? id, state, message, recordUpdateFailed);
    }
}
