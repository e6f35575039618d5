namespace SystemDoctor.Core.RegistryMaintenance;

public sealed partial class MachineRegistrationMaintenance : IRegistryMaintenance, IRegistryBackupPaging, IRegistryRecoveryCheck
{
    private IMachineRegistrationBackend backend;
    private MachineRegistrationRepository repository;
    private TimeProvider time;
    private Func<bool> ready;
    private readonly SemaphoreSlim mutation = new(1, 1);
    private readonly Dictionary<string, string> issued = new(StringComparer.OrdinalIgnoreCase);

    public MachineRegistrationMaintenance(IMachineRegistrationBackend backend, MachineRegistrationRepository repository, TimeProvider? time = null, Func<bool>? ready = null)
    {
        this.backend = backend; this.repository = repository; this.time = time; this.ready = ready;
        BackupPageCount = 1;
        BackupPageNotice = RegistryMessages.BackupPagesOmitted;
    }
    private DateTime UtcNow => (time ?? TimeProvider.System).GetUtcNow().UtcDateTime;
    public int BackupPage { get; set; }
    public int BackupPageCount { get; private set; }
    public string BackupPageNotice { get; private set; }
    public Task<RegistryAccess> ReadAccessAsync(CancellationToken token = default) => Task.Run(Access, token);
    private RegistryAccess Access()
    {
        if (ready?.Invoke() == false) return new RegistryAccess(false, RegistryMessages.Busy);
        return backend.CheckAccess();
    }

    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> e, CancellationToken token = default) => ScanAsync(e, false, null, token);
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> e, bool privacy, CancellationToken token = default) => ScanAsync(e, privacy, null, token);
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> e, bool privacy, IProgress<RegistryCoverage>? progress, CancellationToken token = default)
    {
        return Task.Run(() =>
        {
            lock (issued)
            {
                issued.Clear();
            }
            RegistryScan result = backend.Scan([.. e], progress, token);
            var items = result.Items.Select(i => i.Freeze()).ToArray();
            lock (issued)
            {
                foreach (RegistryCandidate item in items.Where(i => i.CanRemove && i.MachineRegistration is null))
                {
                    issued[item.UnitId] = RegistryHash.Of(new { Stamp = result.FinishedUtc, Profile = backend.ProfileId, item });
                }
            }
            return result with { Items = Array.AsReadOnly(items) };
        }, token);
    }
    public Task<RegistryBackupRead> ReadBackupsAsync(CancellationToken token = default)
        => Task.Run(() => { RegistryBackupRead read = repository.Read(UtcNow, MachineRegistrationMaintenance.ArchiveMessage); return read.Records.Count <= RegistryPolicy.MaximumMachineRecords ? read : throw new IOException(RegistryMessages.BackupUnavailable); }, token);

    private void Request(DateTime stamp, string profile)
    {
        RegistryPolicy.RequireFresh(stamp, UtcNow);
        if (profile != backend.ProfileId) throw new IOException(RegistryMessages.OperationProfileChanged);
        RegistryAccess access = Access(); if (!access.CanWrite) throw new IOException(access.Message);
    }
    private void Original(MachineRegistrationRecord r) { if (r.Profile != backend.ProfileId || (r.Machine == Environment.MachineName && r.Original.Synthetic != backend.FixtureMode)) throw new IOException(RegistryMessages.BackupUnrelated); MachineRegistrationPolicy.ValidateSnapshot(r.Original, false); }
    private void Issued(RegistryCandidate item, DateTime stamp, string profile)
    {
        lock (issued)
        {
            if (!issued.TryGetValue(item.UnitId, out string? expected) || expected != RegistryHash.Of(new { Stamp = stamp, Profile = profile, item }))
                throw new IOException(RegistryMessages.PlanStale);
        }
    }

    public async Task<RegistryOperationReport> RemoveAsync(RegistryRemovalPlan plan, IReadOnlyList<string> e, CancellationToken token = default)
    {
        plan = plan with { Items = [.. plan.Items.Select(i => i.Freeze())] }; e = [.. e]; string profile = backend.ProfileId;
        Request(plan.CreatedUtc, profile);
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                Request(plan.CreatedUtc, profile);
                foreach (RegistryCandidate item in plan.Items) Issued(item, plan.CreatedUtc, profile);
                var backups = new Dictionary<string, MachineRegistrationRecord?>(StringComparer.OrdinalIgnoreCase);
                if (!plan.Items.Any(i => i.CategoryId == "history" || i.CategoryId == "dump"))
                    foreach (MachineRegistrationRecord? r in repository.Read(UtcNow, MachineRegistrationMaintenance.ArchiveMessage).Records) if (r.Status == RegistryBackupState.Backup) foreach (RegistryAddress a in r.Addresses.Where(a => !a.Synthetic)) if (!GeneratedPanel.HasOrdered(plan.Items, a)) backups[(backend.FixtureMode ? "FX-" : "REG-") + RegistryHash.Of(new { r.Profile, a.View, a.Root, a.Key, a.Name })] = r;
                var outcomes = new RegistryOutcome[plan.Items.Count];
                var performed = new List<int>();
                for (int i = 0; i < plan.Items.Count; i++)
                {
                    RegistryCandidate item = plan.Items[i]; MachineRegistrationRecord? original = null; bool restart = false;
                    try
                    {
                        if (item.CanRemove)
                        {
                            Request(plan.CreatedUtc, profile);
                            var shared = plan.Items.Where(j => j != item).Select(j => (j.Address, RegistrySnapshot.Matches(j.Original, item.Original))).ToArray();
                            restart = item.Recovery == RegistryRecovery.FullRestart;
                            var key = (backend.FixtureMode ? "FX-" : "REG-") + RegistryHash.Of(new { item.Address.View, item.Address.Root, item.Address.Key, item.Address.Name });
                            if (!backups.TryGetValue(key, out original))
                            {
                                original = repository.Create(plan.CreatedUtc, backend.ProfileId, MachineRegistrationPolicy.Record(RegistryBackupState.Pending, item.Address, item.Original, item.Action, restart, item.CategoryId, shared, item.ApplicationIdentity, item.MachineRegistration?.Freeze()), item.Original.Synthetic, MachineRegistrationMaintenance.ArchiveMessage);
                                if (!restart) backups[key] = original;
                            }
                            else if (!item.Original.Synthetic) { original = repository.Update(original!, RegistryBackupState.Backup, message: MachineRegistrationMaintenance.ArchiveMessage); backups[key] = original; }
                            Original(original!);
                        }
                        Request(plan.CreatedUtc, profile);
                        if (restart) { Issued(item, plan.CreatedUtc, profile); if (backend.RemoveAfterRestart(item, e) == RegistryActionState.Removed) { Complete(original, item.Address, RegistryActionState.Removed, RegistryMessages.RemovedAfterRestart); outcomes[i] = new RegistryOutcome(item.Address, original?.Id, RegistryActionState.Removed, RegistryMessages.RemovedAfterRestart); continue; } }
                        bool removed = false;
                        try { Issued(item, plan.CreatedUtc, profile); _ = backend.Remove(item, e); removed = true; }
                        finally { if (removed && original is not null) Complete(original, item.Address, RegistryActionState.Removed, RegistryMessages.MarkedRemoved); }
                        outcomes[i] = new RegistryOutcome(item.Address, original?.Id, RegistryActionState.Removed, MachineRegistrationMaintenance.RemovalMessage(restart));
                    }
                    catch (Exception ex) when (RegistryErrors.Expected(ex))
                    {
                        bool change = backend.RollbackMayHaveChanged(ex); string profileMessage = ""; bool recorded = original is null;
                        if (original is not null) try { if (original.Profile != backend.ProfileId) throw new IOException(RegistryMessages.RecordProfilePrefix); } catch (Exception extra) when (RegistryErrors.Expected(extra)) { profileMessage = RegistryMessages.TechnicalDetailPrefix + extra.Message; }
                        string extraNote = change ? RegistryMessages.RollbackVerificationNeeded : (OperatingSystem.IsWindows() ? RegistryMessages.NoChangeAfterFailure : RegistryMessages.FixtureNoChange);
                        string message = ex.Message + "\n\n" + extraNote + profileMessage; bool attempted = false;
                        if (original is not null && (change || !item.CanRemove)) { Complete(original, item.Address, change ? RegistryActionState.RecoveryRequired : RegistryActionState.Failed, message); attempted = true; recorded = true; }
                        if (change) performed.Add(i); outcomes[i] = new RegistryOutcome(item.Address, original?.Id, change ? RegistryActionState.RecoveryRequired : RegistryActionState.Failed, message, attempted && !recorded);
                    }
                }
                int restartRollback = backend.ForceAllRestarts();
                for (int i = plan.Items.Count - 1; i >= 0; i--)
                {
                    RegistryCandidate item = plan.Items[i];
                    RegistryOutcome outcome = outcomes[i];
                    if (!performed.Contains(i))
                    {
                        outcomes[i] = new RegistryOutcome(item.Address, outcome.BackupId, RegistryActionState.Failed, outcome.Message + RegistryMessages.OtherChangesStopped, outcome.BackupFailed);
                        continue;
                    }
                    try { Issued(item, plan.CreatedUtc, profile); backend.RollbackAfterFailure(item, e); outcomes[i] = new RegistryOutcome(item.Address, outcome.BackupId, RegistryActionState.Failed, outcome.Message + (restartRollback == 0 ? RegistryMessages.ChangesUndone : RegistryMessages.ChangesUndoneRestartNeeded), outcome.BackupFailed); }
                    catch (Exception ex) when (RegistryErrors.Expected(ex)) { outcomes[i] = new RegistryOutcome(item.Address, outcome.BackupId, RegistryActionState.RecoveryRequired, outcome.Message + RegistryMessages.RecoveryNoticePrefix + ex.Message, outcome.BackupFailed); }
                }
                return new RegistryOperationReport(outcomes, restartRollback);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    public async Task<RegistryOperationReport> RestoreAsync(RegistryRestorePlan plan, CancellationToken token = default)
    {
        plan = plan with { Items = [.. plan.Items.Select(i => i with { Original = i.Original.Freeze(), MachineRegistration = i.MachineRegistration?.Freeze() })] }; string profile = backend.ProfileId;
        Request(plan.CreatedUtc, profile);
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                Request(plan.CreatedUtc, profile);
                var outcomes = new RegistryOutcome[plan.Items.Count]; bool restart = false; var backed = new bool[plan.Items.Count]; bool restore = false;
                HashSet<Guid> restored = [];
                for (int i = 0; i < plan.Items.Count; i++)
                {
                    RegistryRestoreRequest item = plan.Items[i]; MachineRegistrationRecord? original = null;
                    try
                    {
                        original = repository.Read(plan.CreatedUtc, MachineRegistrationMaintenance.ArchiveMessage).Records.SingleOrDefault(r => r.Id == item.Id);
                        Original(original!);
                        if (original!.Status == RegistryBackupState.Restored) { restored.Add(original.Id); outcomes[i] = new RegistryOutcome(item.Original.Freeze().Address, original.Id, RegistryActionState.Failed, RegistryMessages.MachineAlreadyRestored); continue; }
                        if (!RegistrySnapshot.Same(original.Original.ToSnapshot(DateTime.MinValue), item.Original.Freeze())) throw new IOException(RegistryMessages.RestoreInfoMismatch);
                        Request(plan.CreatedUtc, profile);
                        restart |= original.ForcedRestartRequired || item.ForcedRestartRequired; restore = true;
                        bool recovered = false;
                        try
                        {
                            var address = new RegistryAddress(item.Original.Scope, item.Original.Root, item.Original.Key, item.Original.Name, MachineRegistrationPolicy.ValueKind(original.Original.OriginalKind, item.Original.Kind), item.Original.View, item.Original.Container, item.Original.Container);
                            _ = backend.ReadValue(address);
                            var type = item.MachineRegistration?.Freeze() ?? original.Original.ToSnapshot(DateTime.MinValue);
                            _ = backend.AddApplication(original.ApplicationIdentity!, type, item.MachineRegistration?.Freeze(), original.Id, original.ForcedRestartRequired || item.ForcedRestartRequired);
                            _ = backend.Restore(new RegistrySnapshot(address, item.Original.Scope, item.Original.Kind, item.Original.Data, item.Original.SizeInBytes, item.Original.IsProtected, item.Original.ProtectionUnderstood), original, profile, plan.ExpectedProfileId);
                            recovered = true;
                        }
                        finally { if (recovered) Complete(original, item.Original.Freeze().Address, RegistryActionState.Restored, RegistryMessages.MachineRestored); }
                        backed[i] = true;
                        outcomes[i] = new RegistryOutcome(item.Original.Freeze().Address, item.Id, RegistryActionState.Restored, original.ForcedRestartRequired || item.ForcedRestartRequired ? RegistryMessages.MachineRestoredWithRestart : RegistryMessages.MachineRestored);
                    }
                    catch (Exception ex) when (RegistryErrors.Expected(ex))
                    {
                        bool attempt = backed[i];
                        if (original is not null) try { Complete(original, item.Original.Freeze().Address, RegistryActionState.Failed, ex.Message + RegistryMessages.RestorationFailedSuffix); } catch (Exception extra) when (RegistryErrors.Expected(extra)) { attempt = false; }
                        outcomes[i] = new RegistryOutcome(item.Original.Freeze().Address, original?.Id ?? item.Id, RegistryActionState.Failed, ex.Message + RegistryMessages.RestorationFailedSuffix, !attempt);
                    }
                }
                int restarts = restore ? backend.ForceAllRestarts() : 0;
                return new RegistryOperationReport(outcomes, restart ? restarts : 0);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    public async Task<RegistryOperationReport> CheckRecoveryAsync(IReadOnlyList<Guid> ids, CancellationToken token = default)
    {
        ids = [.. ids]; string profile = backend.ProfileId; Request(UtcNow, profile); await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                Request(UtcNow, profile);
                var records = repository.Read(DateTime.UtcNow, MachineRegistrationMaintenance.ArchiveMessage).Records.Where(r => ids.Contains(r.Id)).ToDictionary(r => r.Id);
                var outcomes = ids.Distinct().Select(id =>
                {
                    if (!records.TryGetValue(id, out var r)) return new RegistryOutcome(new RegistryAddress(RegistryScopes.CurrentUser, "", "", "", RegistryValueKind.Unknown, RegistryViewKind.Default), id, RegistryActionState.Failed, RegistryMessages.BackupUnknown);
                    var state = r.Status switch
                    {
                        RegistryBackupState.Removed => RegistryActionState.Removed,
                        RegistryBackupState.Restored => RegistryActionState.Restored,
                        RegistryBackupState.RecoveryRequired => RegistryActionState.RecoveryRequired,
                        _ => RegistryActionState.Failed
                    };
                    return new RegistryOutcome(r.Original.ToSnapshot(DateTime.MinValue).Address, r.Id, state, r.Message, false);
                }).ToArray();
                return new RegistryOperationReport(outcomes, 0);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    private RegistryOutcome Complete(MachineRegistrationRecord? record, RegistryAddress address, RegistryActionState state, string message, Guid? id = null)
    {
        bool failed = false;
        if (record is not null) try { if (record.Profile != backend.ProfileId) throw new IOException(RegistryMessages.RecordProfileSwitch); repository.Update(record, state == RegistryActionState.Removed ? RegistryBackupState.Removed : state == RegistryActionState.Restored ? RegistryBackupState.Restored : state == RegistryActionState.RecoveryRequired ? RegistryBackupState.RecoveryRequired : RegistryBackupState.NotPerformed, message); } catch (Exception e) when (RegistryErrors.Expected(e)) { failed = true; message += RegistryMessages.RecordIssueSuffix + e.Message; }
        return new RegistryOutcome(address, record?.Id ?? id, state, message, failed);
    }
}
