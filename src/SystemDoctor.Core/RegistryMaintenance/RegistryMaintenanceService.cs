/*
 * Scans the registry through a backend and removes or restores values while guarding each change
 * with approval checks. Each scan clears and rebuilds a table keyed by unit id, holding a hash of
 * the scan finish time, backend profile and frozen item for every expanded, eligible item;
 * RequireIssued recomputes that hash to reject items that are not from the latest scan or were
 * altered. RemoveAsync and RestoreAsync freeze the plan, require a fresh plan and write access,
 * then run the work on the thread pool while holding a single-slot semaphore. Complete writes the
 * outcome to the backup record and flags recovery when that write fails.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SystemDoctor.Core.RegistryMaintenance;

public sealed partial class RegistryMaintenanceService : IRegistryMaintenance
{
    /// <summary>
    /// Single-slot gate that keeps RemoveAsync and RestoreAsync from running at the same time; it
    /// is released in a finally block even when the work throws.
    /// </summary>
    private readonly SemaphoreSlim mutation = new(1, 1);
    /// <summary>
    /// Unit id to scan hash, matched case-insensitively; every read and write locks on the
    /// dictionary itself because scans and checks can run on different threads.
    /// </summary>
    private readonly Dictionary<string, string> issued = new(StringComparer.OrdinalIgnoreCase);
    private IRegistryBackend backend;
    private readonly RegistryBackupRepository backups;
    private readonly TimeProvider time;
    private readonly bool currentProfileOnly;
    /// <summary>
    /// The constructor stores a null TimeProvider as is, so the system clock is used in that case.
    /// </summary>
    private DateTime UtcNow => (time ?? TimeProvider.System).GetUtcNow().UtcDateTime;

    public RegistryMaintenanceService(
        IRegistryBackend backend,
        RegistryBackupRepository backups,
        TimeProvider? time = null,
        bool currentProfileOnly = false) =>
        (this.backend, this.backups, this.time, this.currentProfileOnly) =
            (backend, backups, time, currentProfileOnly);
    public Task<RegistryAccess> ReadAccessAsync(CancellationToken token = default) =>
        Task.Run(backend.CheckAccess, token);

    public Task<RegistryScan> ScanAsync(
        IReadOnlyList<string> exclusions, CancellationToken token = default) =>
        ScanAsync(exclusions, false, token);

    public Task<RegistryScan> ScanAsync(
        IReadOnlyList<string> exclusions, bool includePrivacy, CancellationToken token = default) =>
        ScanAsync(exclusions, includePrivacy, null, token);

    public async Task<RegistryScan> ScanAsync(
        IReadOnlyList<string> exclusions, bool includePrivacy, IProgress<RegistryCoverage>? progress,
        CancellationToken token = default)
    {
        // Clearing before the backend call means a failed or cancelled scan leaves no items
        // approved from the previous scan.
        lock (this.issued) { this.issued.Clear(); }
        var raw = await this.backend.ScanAsync(
            exclusions.ToArray(), includePrivacy, progress, token).ConfigureAwait(false);
        // Privacy items are dropped again here when not requested, whatever the backend returned,
        // and each item is replaced by its Freeze() result before it is hashed.
        var scan = raw with {
            Items = raw.Items.Where(i => includePrivacy || i.Purpose != RegistryPurpose.Privacy)
                             .Select(i => i.Freeze()).ToArray().AsReadOnly()};
        // Only items that are both expanded and eligible get a hash, so others can never pass
        // RequireIssued; including FinishedUtc and ProfileId makes the same item from a later scan
        // or another profile hash differently.
        lock (this.issued)
            foreach (var item in scan.Items.Where(i => RegistryRules.IsExpanded(i) && RegistryRules.Eligible(i)))
                this.issued[item.UnitId] = RegistryHash.Of(new {
                    Created = scan.FinishedUtc, this.backend.ProfileId, Item = item });
        return scan;
    }

    public Task<RegistryBackupRead> ReadBackupsAsync(CancellationToken token = default) =>
        Task.Run(() =>
        {
            var read = this.backups.ReadAll(token);
            // Filtering happens only when the service was built with currentProfileOnly.
            if (!this.currentProfileOnly) return read;
            var entries = read.Entries.Where(r => r.ProfileId == this.backend.ProfileId).ToArray();
            // A warning is added only when entries were dropped; for example, with 5 entries of
            // which 2 belong to this profile, the note reports 3 hidden.
            var warnings = entries.Length == read.Entries.Count
                ? read.Warnings
                : read.Warnings.Concat([
                    $"{read.Entries.Count - entries.Length} backup for another Registry account was hidden."])
                    .ToArray();
            return new RegistryBackupRead(entries, warnings);
        }, token);

    public async Task<RegistryOperationReport> RemoveAsync(
        RegistryRemovalPlan plan, IReadOnlyList<string> exclusions, CancellationToken token = default)
    {
        plan = plan with { Items = plan.Items.Select(item => item.Freeze()).ToArray(), };
        exclusions = exclusions.ToArray();
        // Read before waiting on the gate, so the work is tied to the profile in effect when the
        // call was made.
        var profile = this.backend.ProfileId;
        // A stale plan or missing write access fails here, before the call waits on the gate.
        RegistryPolicy.RequireFresh(plan.CreatedUtc, this.UtcNow);
        RequireAccess();
        await this.mutation.WaitAsync(token).ConfigureAwait(false);
        try { return await Task.Run(
        () => Remove(plan, exclusions, profile, token), token).ConfigureAwait(false); }
        finally { this.mutation.Release(); }
    }

    public async Task<RegistryOperationReport> RestoreAsync(
        RegistryRestorePlan plan, CancellationToken token = default)
    {
        // A null group or tree stays null; only the values that are present are frozen.
        plan = plan with { Items = plan.Items.Select(item => item with {
            Original = item.Original.Freeze(), Group = item.Group?.Freeze(),
            Tree = item.Tree?.Freeze()}).ToArray(), };
        var profile = this.backend.ProfileId;
        RegistryPolicy.RequireFresh(plan.CreatedUtc, this.UtcNow);
        RequireAccess();
        await this.mutation.WaitAsync(token).ConfigureAwait(false);
        try { return await Task.Run(() => Restore(plan, profile, token), token).ConfigureAwait(false); }
        finally { this.mutation.Release(); }
    }
    private void GuardSoftware(RegistryValueSnapshot value, bool restoring)
    {
        // The File Types scope is checked before Software Paths rules, and a value in neither
        // passes with no check; if the backend lacks the matching guard interface, the write is
        // refused with an IOException.
        if (FileTypesPolicy.IsScope(value.Address)) {
            if (this.backend is IRegistryFileTypesGuard guard)
                guard.ValidateFileTypes(value, restoring);
            else throw new IOException("File Types Registry write guard is unavailable.");
        } else if (SoftwarePathsPolicy.IsRule(RegistryRules.Rule(value.Address))) {
            if (this.backend is IRegistrySoftwarePathsGuard guard)
                guard.ValidateSoftwarePaths(value, restoring);
            else throw new IOException("Software Paths Registry write guard is unavailable.");
        }
    }

    private RegistryOutcome RemoveGroup(
        RegistryCandidate item, DateTime created, string profile, CancellationToken token) =>
        ProcessGroup(item, null, null, created, profile, token);
    private RegistryOutcome RestoreGroup(
        RegistryRestoreRequest request, RegistryBackupRecord record, DateTime created, string profile,
        CancellationToken token) => ProcessGroup(null, request, record, created, profile, token);
    private void RequireRemoval(
        RegistryCandidate expected, RegistryValueSnapshot? current, IReadOnlyList<string> exclusions)
    {
        // A null current value means it was deleted, and a fingerprint mismatch means it was
        // edited; after that, the backend's fresh inspection must still report the same rule,
        // purpose and target, with the target compared case-insensitively.
        if (current is null || current.Fingerprint != expected.Original.Fingerprint)
            throw new IOException("The registry value changed since the preview was created.");
        var inspected = this.backend.Inspect(current, exclusions);
        if (!RegistryRules.Eligible(inspected) || inspected.RuleId != expected.RuleId ||
            inspected.Purpose != expected.Purpose ||
            !string.Equals(inspected.Target, expected.Target, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The registry value is no longer eligible for removal.");
    }
    private void ValidateRequest(DateTime createdUtc, string profile)
    {
        // A freshness failure is rethrown as ApprovalExpired with the same message; the profile
        // check below compares ids ordinally and case-sensitively.
        try { RegistryPolicy.RequireFresh(createdUtc, this.UtcNow); }
        catch (InvalidOperationException error) { throw new ApprovalExpired(error.Message); }
        if (profile != this.backend.ProfileId)
            throw new IOException("This approval is for a different Registry account.");
    }

    private void RequireAccess()
    {
        var access = backend.CheckAccess();
        if (!access.CanWrite) throw new IOException(access.Message);
    }
    private void RequireIssued(RegistryCandidate item, DateTime created)
    {
        // Both a missing unit id and a hash mismatch (from a different created time, profile or
        // item content) fail the same way.
        lock (this.issued)
            if (!this.issued.TryGetValue(item.UnitId, out var hash) ||
                hash != RegistryHash.Of(new { Created = created, this.backend.ProfileId, Item = item }))
                throw new IOException("The scan result is missing or replaced.");
    }
    private RegistryOutcome Complete(
        RegistryBackupRecord? record, RegistryAddress address, RegistryActionState state, string message,
        Guid? knownId = null, RegistryBackupRecord? preserve = null)
    {
        var recoveryRequired = false;
        if (record is not null)
            try
            {
                // A preserve record's state and message override those derived from the outcome,
                // and any action state without a mapping is recorded as NotPerformed.
                var backupState = preserve?.State ?? state switch {
                    RegistryActionState.Removed => RegistryBackupState.Removed,
                    RegistryActionState.Restored => RegistryBackupState.Restored,
                    RegistryActionState.RecoveryRequired => RegistryBackupState.RecoveryRequired,
                    _ => RegistryBackupState.NotPerformed};
                this.backups.Update(record, backupState, preserve?.Message ?? message);
            }
            catch (Exception error) when (RegistryErrors.Expected(error))
            {
                // Only errors accepted by RegistryErrors.Expected are caught here, and others
                // propagate; the registry state is still reported, but it is flagged as needing
                // recovery and the message explains why.
                recoveryRequired = true;
                message += " The Registry change succeeded, but Backup history could not be updated: " +
                    error.Message;
            }
        // The id comes from the record when one exists, else from knownId, and it can be null.
        return new(address, record?.Id ?? knownId, state, message, recoveryRequired);
    }
    private sealed class ApprovalExpired(string message) : InvalidOperationException(message);
}
