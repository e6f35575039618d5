/*
 * Scans, removes and restores machine registration entries in the registry through a backend, and
 * keeps a backup record in a repository for each change. A scan stores one hash per removable
 * item, keyed by unit id. A removal plan is accepted only when each of its items rehashes to that
 * same value using the plan's timestamp and the current profile. Removal, restore and recovery
 * checks run one at a time under a semaphore. Freshness, profile and write access are checked
 * again before the wait, after it, before each item and from inside backend sessions.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public sealed partial class MachineRegistrationMaintenance : IRegistryMaintenance, IRegistryBackupPaging, IRegistryRecoveryCheck
{
    private IMachineRegistrationBackend backend;
    private MachineRegistrationRepository repository;
    private TimeProvider time;
    /// <summary>
    /// Optional gate. When it returns false, access reports Busy, so every mutation is refused
    /// through Request.
    /// </summary>
    private Func<bool> ready;
    /// <summary>
    /// Serializes RemoveAsync, RestoreAsync and CheckRecoveryAsync. Each one acquires it after a
    /// first Request check and releases it in a finally.
    /// </summary>
    private readonly SemaphoreSlim mutation = new(1, 1);
    /// <summary>
    /// Hashes issued by the last scan, keyed by unit id and compared without regard to case. It is
    /// locked on itself because scans and removals run on pool threads.
    /// </summary>
    private readonly Dictionary<string, string> issued = new(StringComparer.OrdinalIgnoreCase);

    public MachineRegistrationMaintenance(IMachineRegistrationBackend backend, MachineRegistrationRepository repository, TimeProvider? time = null, Func<bool>? ready = null)
    {
        this.backend = backend; this.repository = repository; this.time = time; this.ready = ready;
        // Backups are not paged: there is a single page, with a notice that pages were omitted.
        BackupPageCount = 1;
        BackupPageNotice = RegistryMessages.BackupPagesOmitted;
    }
    /// <summary>
    /// The injected clock is read on every access, and the system clock is used when none was
    /// given.
    /// </summary>
    private DateTime UtcNow => (time ?? TimeProvider.System).GetUtcNow().UtcDateTime;
    public int BackupPage { get; set; }
    public int BackupPageCount { get; private set; }
    public string BackupPageNotice { get; private set; }
    public Task<RegistryAccess> ReadAccessAsync(CancellationToken token = default) => Task.Run(Access, token);
    private RegistryAccess Access()
    {
        // A null gate gives null, which is not false, so the backend alone then decides access.
        if (ready?.Invoke() == false) return new RegistryAccess(false, RegistryMessages.Busy);
        return backend.CheckAccess();
    }

    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) => ScanAsync(exclusions, false, null, token);
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, bool privacy, CancellationToken token = default) => ScanAsync(exclusions, privacy, null, token);
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, bool privacy, IProgress<RegistryCoverage>? progress, CancellationToken token = default)
    {
        return Task.Run(() =>
        {
            lock (issued)
            {
                // Earlier hashes are dropped first. No plan from a previous scan can validate, and
                // removals attempted while this scan runs fail as stale.
                issued.Clear();
            }
            RegistryScan result = backend.Scan([.. exclusions], progress, token);
            // Items are frozen before hashing, so the hashes cover exactly the values returned to
            // the caller.
            var items = result.Items.Select(i => i.Freeze()).ToArray();
            lock (issued)
            {
                // Only removable items that carry a snapshot get a hash. Any other item placed in
                // a plan later fails the Issued check.
                foreach (RegistryCandidate item in items.Where(i => i.CanRemove && i.MachineRegistration is not null))
                {
                    // The hash covers the scan's finish time. A plan therefore validates only when
                    // its CreatedUtc equals that value, the profile is unchanged and the frozen
                    // item is identical.
                    issued[item.UnitId] = RegistryHash.Of(new { Stamp = result.FinishedUtc, Profile = backend.ProfileId, item });
                }
            }
            return result with { Items = Array.AsReadOnly(items) };
        }, token);
    }
    public Task<RegistryBackupRead> ReadBackupsAsync(CancellationToken token = default)
        => Task.Run(() => repository.Read(token), token);

    /// <summary>
    /// Shared guard. The stamp must still be fresh under policy, the profile the operation began
    /// with must still be current, and the backend must allow writes; otherwise it throws
    /// IOException.
    /// </summary>
    private void Request(DateTime stamp, string profile)
    {
        RegistryPolicy.RequireFresh(stamp, UtcNow);
        if (profile != backend.ProfileId) throw new IOException(RegistryMessages.OperationProfileChanged);
        RegistryAccess access = Access(); if (!access.CanWrite) throw new IOException(access.Message);
    }
    /// <summary>
    /// Rejects a record that belongs to another profile, another machine name, or whose synthetic
    /// flag differs from the backend's fixture mode. It then validates the stored snapshot.
    /// </summary>
    private void Original(MachineRegistrationRecord r) { if (r.Profile != backend.ProfileId || r.Machine != Environment.MachineName || r.Original.Synthetic != backend.FixtureMode) throw new IOException(RegistryMessages.BackupUnrelated); MachineRegistrationPolicy.ValidateSnapshot(r.Original, false); }
    private void Issued(RegistryCandidate item, DateTime stamp, string profile)
    {
        lock (issued)
        {
            // Rehashing with the given stamp and profile must reproduce the value the scan stored.
            // A missing unit id or any change in the item counts as stale.
            if (!issued.TryGetValue(item.UnitId, out string? expected) || expected != RegistryHash.Of(new { Stamp = stamp, Profile = profile, item }))
                throw new IOException(RegistryMessages.PlanStale);
        }
    }

    public async Task<RegistryOperationReport> RemoveAsync(RegistryRemovalPlan plan, IReadOnlyList<string> exclusions, CancellationToken token = default)
    {
        // Items are frozen and exclusions copied, so later changes by the caller cannot alter what
        // is checked. The profile is captured once and compared at every later check.
        plan = plan with { Items = [.. plan.Items.Select(i => i.Freeze())] }; exclusions = [.. exclusions]; string profile = backend.ProfileId;
        Request(plan.CreatedUtc, profile);
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Once the semaphore is held, the batch runs without a cancellation token. The token
            // is still passed to each session removal.
            return await Task.Run(() =>
            {
                Request(plan.CreatedUtc, profile);
                // Every item, removable or not, must carry an issued hash. One failure here throws
                // out of the whole batch, outside the per-item catch, before any item is touched.
                foreach (RegistryCandidate item in plan.Items) Issued(item, plan.CreatedUtc, profile);
                var outcomes = new RegistryOutcome[plan.Items.Count];
                for (int i = 0; i < plan.Items.Count; i++)
                {
                    RegistryCandidate item = plan.Items[i]; MachineRegistrationRecord? original = null; IMachineRegistrationSession? session = null;
                    try
                    {
                        if (item.CanRemove)
                        {
                            Request(plan.CreatedUtc, profile);
                            MachineRegistrationSnapshot snapshot = item.MachineRegistration ?? throw new IOException(RegistryMessages.PlanStale);
                            // The live entry is inspected again with the current exclusions. If it
                            // no longer qualifies, the item fails as stale before any backup is
                            // made.
                            if (!RegistryRules.Eligible(backend.Inspect(snapshot, exclusions))) throw new IOException(RegistryMessages.PlanStale);
                            // The backup record is created and checked before a session opens, so
                            // a removal has a record to restore from.
                            original = repository.Create(profile, snapshot);
                            Original(original!);
                        }
                        Request(plan.CreatedUtc, profile);
                        bool removed = false; RegistryOutcome? completed = null;
                        // Items that are not removable have no original and fail here as stale.
                        // The callback lets the session repeat Request while it works. removed is
                        // set before the session is disposed, so the record is still marked
                        // Removed if disposal then throws.
                        try { Issued(item, plan.CreatedUtc, profile); using IMachineRegistrationSession current = session = backend.Open(item.Original.Address, true); current.Remove(original?.Original ?? throw new IOException(RegistryMessages.PlanStale), exclusions, token, () => Request(plan.CreatedUtc, profile)); removed = true; }
                        finally { if (removed && original is not null) completed = Complete(original, item.Original.Address, RegistryActionState.Removed, RegistryMessages.MarkedRemoved); }
                        outcomes[i] = completed ?? new RegistryOutcome(item.Original.Address, original?.Id, RegistryActionState.Removed, RegistryMessages.MarkedRemoved);
                    }
                    catch (Exception ex) when (RegistryErrors.Expected(ex))
                    {
                        // CommitAttempted chooses between RecoveryRequired, when the session may
                        // have changed the entry, and Failed, when no commit was attempted.
                        bool change = session?.CommitAttempted == true; string profileMessage = ""; bool recorded = original is null;
                        if (original is not null) try { if (original.Profile != backend.ProfileId) throw new IOException(RegistryMessages.RecordProfileMismatch); } catch (Exception extra) when (RegistryErrors.Expected(extra)) { profileMessage = RegistryMessages.TechnicalDetailPrefix + extra.Message; }
                        string extraNote = change ? RegistryMessages.RollbackVerificationNeeded : (OperatingSystem.IsWindows() ? RegistryMessages.NoChangeAfterFailure : RegistryMessages.FixtureNoChange);
                        string message = ex.Message + "\n\n" + extraNote + profileMessage; bool attempted = false;
                        // The failure is written to the record. The outcome's last flag is true
                        // only when a record existed and that write did not succeed.
                        if (original is not null) { recorded = !Complete(original, item.Original.Address, change ? RegistryActionState.RecoveryRequired : RegistryActionState.Failed, message).CompletionUnknown; attempted = true; }
                        outcomes[i] = new RegistryOutcome(item.Original.Address, original?.Id, change ? RegistryActionState.RecoveryRequired : RegistryActionState.Failed, message, attempted && !recorded);
                    }
                }
                return new RegistryOperationReport(outcomes, false);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    public async Task<RegistryOperationReport> RestoreAsync(RegistryRestorePlan plan, CancellationToken token = default)
    {
        // Each request's original address and snapshot are frozen before any check uses them.
        plan = plan with { Items = [.. plan.Items.Select(i => i with { Original = i.Original.Freeze(), MachineRegistration = i.MachineRegistration?.Freeze() })] }; string profile = backend.ProfileId;
        Request(plan.CreatedUtc, profile);
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                Request(plan.CreatedUtc, profile);
                var outcomes = new RegistryOutcome[plan.Items.Count];
                HashSet<Guid> restored = [];
                for (int i = 0; i < plan.Items.Count; i++)
                {
                    RegistryRestoreRequest item = plan.Items[i]; MachineRegistrationRecord? original = null;
                    try
                    {
                        // The record is loaded by the request's id and checked against profile,
                        // machine and fixture mode before use.
                        original = repository.Read(item.Id);
                        Original(original!);
                        // An already restored record is reported as Failed with its own message
                        // and skipped, so it is never restored twice.
                        if (original!.State == RegistryBackupState.Restored) { restored.Add(original.Id); outcomes[i] = new RegistryOutcome(item.Original.Freeze().Address, original.Id, RegistryActionState.Failed, RegistryMessages.MachineAlreadyRestored); continue; }
                        // The request's checksum and snapshot fingerprint must match those stored
                        // in the record.
                        if (original.Checksum != item.Checksum || original.Original.Fingerprint != item.MachineRegistration?.Fingerprint) throw new IOException(RegistryMessages.RestoreInfoMismatch);
                        Request(plan.CreatedUtc, profile);
                        backend.ValidateRestore(original.Original);
                        bool recovered = false; RegistryOutcome? completed = null;
                        try
                        {
                            using IMachineRegistrationSession session = backend.Open(original.Original.Value.Address, true);
                            // The restore writes the record's stored snapshot at the record's
                            // address and can rerun Request through the callback.
                            session.Restore(original.Original, token, () => Request(plan.CreatedUtc, profile));
                            recovered = true;
                        }
                        finally { if (recovered) completed = Complete(original, item.Original.Freeze().Address, RegistryActionState.Restored, RegistryMessages.MachineRestored); }
                        outcomes[i] = completed ?? new RegistryOutcome(item.Original.Freeze().Address, item.Id, RegistryActionState.Restored, RegistryMessages.MachineRestored);
                    }
                    catch (Exception ex) when (RegistryErrors.Expected(ex))
                    {
                        bool recorded = true;
                        // Complete catches its own update errors. This catch also counts any other
                        // expected failure as not recorded.
                        if (original is not null) try { recorded = !Complete(original, item.Original.Freeze().Address, RegistryActionState.Failed, ex.Message + RegistryMessages.RestorationFailedSuffix).CompletionUnknown; } catch (Exception extra) when (RegistryErrors.Expected(extra)) { recorded = false; }
                        outcomes[i] = new RegistryOutcome(item.Original.Freeze().Address, original?.Id ?? item.Id, RegistryActionState.Failed, ex.Message + RegistryMessages.RestorationFailedSuffix, !recorded);
                    }
                }
                return new RegistryOperationReport(outcomes, false);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    public async Task<RegistryOperationReport> CheckRecoveryAsync(IReadOnlyList<Guid> ids, CancellationToken token = default)
    {
        // The current time is used as the stamp, so the freshness check runs against a stamp taken
        // now.
        ids = [.. ids]; string profile = backend.ProfileId; Request(UtcNow, profile); await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                Request(UtcNow, profile);
                var records = repository.Read(token).Entries.Where(r => ids.Contains(r.Id)).ToDictionary(r => r.Id);
                // Duplicate ids give one outcome each. An unknown id gets a placeholder address
                // with empty path fields and BackupUnknown.
                var outcomes = ids.Distinct().Select(id =>
                {
                    if (!records.TryGetValue(id, out var r)) return new RegistryOutcome(new RegistryAddress(RegistryHiveScope.LocalMachine, RegistryBitness.Registry64, "", ""), id, RegistryActionState.Failed, RegistryMessages.BackupUnknown);
                    // Removed, Restored and RecoveryRequired map one to one. Any other stored
                    // state, such as NotPerformed, is reported as Failed.
                    var state = r.State switch
                    {
                        RegistryBackupState.Removed => RegistryActionState.Removed,
                        RegistryBackupState.Restored => RegistryActionState.Restored,
                        RegistryBackupState.RecoveryRequired => RegistryActionState.RecoveryRequired,
                        _ => RegistryActionState.Failed
                    };
                    return new RegistryOutcome(r.Original.Address, r.Id, state, r.Message, false);
                }).ToArray();
                return new RegistryOperationReport(outcomes, false);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Writes the action result to the backup record and builds the outcome, mapping Failed to
    /// NotPerformed. With a null record nothing is written and the id falls back to the id
    /// argument. A profile switch or an expected update error does not throw: it sets the outcome's
    /// last flag and appends the error to the message.
    /// </summary>
    private RegistryOutcome Complete(MachineRegistrationRecord? record, RegistryAddress address, RegistryActionState state, string message, Guid? id = null)
    {
        bool failed = false;
        if (record is not null) try { if (record.Profile != backend.ProfileId) throw new IOException(RegistryMessages.RecordProfileSwitch); repository.Update(record, state == RegistryActionState.Removed ? RegistryBackupState.Removed : state == RegistryActionState.Restored ? RegistryBackupState.Restored : state == RegistryActionState.RecoveryRequired ? RegistryBackupState.RecoveryRequired : RegistryBackupState.NotPerformed, message); } catch (Exception e) when (RegistryErrors.Expected(e)) { failed = true; message += RegistryMessages.RecordIssueSuffix + e.Message; }
        return new RegistryOutcome(address, record?.Id ?? id, state, message, failed);
    }
}
