/*
 * Scans firewall rules, builds backup and restore plans tied to the backend's operator, machine
 * and provider, and runs those plans. Scans record a snapshot hash per supported rule in a shared
 * map. Backup and restore are serialized through one semaphore and run on the thread pool. Backup
 * pages and observed outcomes are read from the repository ledger.
 */
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Core.FirewallMaintenance;

public sealed partial class FirewallManager(IFirewallBackend backend, FirewallRepository repository, Func<IReadOnlyList<string>> exclusions, Func<bool> ready)
{
    IFirewallBackend _backend = backend;
    FirewallRepository _repository = repository;
    Func<IReadOnlyList<string>> _exclusions = exclusions;
    Func<bool> _ready = ready;
    /// <summary>
    /// Lets only one backup or restore run at a time; scans and reads don't take it.
    /// </summary>
    readonly SemaphoreSlim mutation = new(1, 1);
    /// <summary>
    /// Maps rule id to snapshot hash and is written under a lock because scans run on pool threads.
    /// </summary>
    readonly Dictionary<string, string> issued = new(StringComparer.Ordinal);
    
    public bool CanClean => false;

    /// <summary>
    /// If the readiness check fails, the backend isn't queried and both flags are false.
    /// </summary>
    public FirewallAccess Access() => _ready() ? _backend.Access() : new FirewallAccess(false, false, "Dependencies were not ready to check administrator access");

    public bool IsBound(FirewallRecord r) => r.Operator == _backend.OperatorId && r.Machine == _backend.MachineId && r.Provider == _backend.ProviderId;

    public FirewallBackupPage ReadBackups(int page, CancellationToken token = default)
    {
        var loaded = _repository.Page(page, token);
        var warnings = loaded.Warnings.ToList();
        // Records bound elsewhere stay in the page but gain a warning naming their id.
        foreach (var r in loaded.Records) if (!IsBound(r)) warnings.Add(r.Id + ": backup is from another account");
        return loaded with { Warnings = warnings.AsReadOnly() };
    }

    ValidatedFirewallSettings Eligible(string json)
    {
        var validated = FirewallJson.Settings(json);
        // Exclusions are copied into an array at call time.
        _backend.ValidateTarget(validated, [.. _exclusions()]);
        return validated;
    }

    public Task<IReadOnlyList<FirewallCandidate>> ScanAsync(CancellationToken token = default) => Task.Run<IReadOnlyList<FirewallCandidate>>(() =>
    {
        var seen = new HashSet<string>(StringComparer.Ordinal); var answer = new List<FirewallCandidate>();
        // A duplicate rule id keeps its first candidate, and only supported candidates get a hash.
        foreach (var c in _backend.Scan(token).Select(Candidate)) if (seen.Add(c.RuleId)) { answer.Add(c); if (c.Supported) lock (issued) issued[c.RuleId] = FirewallJson.Hash(c.SnapshotJson); }
        return answer.AsReadOnly();
    }, token);

    /// <summary>
    /// Each plan gets a fresh id and the current UTC time, which Request checks before any work.
    /// </summary>
    public FirewallPlan PlanBackup(IEnumerable<FirewallCandidate> items) => new(Guid.NewGuid(), DateTime.UtcNow, _backend.OperatorId, _backend.MachineId, _backend.ProviderId, Array.AsReadOnly(items.ToArray()), Array.Empty<FirewallRecord>());
    public FirewallPlan PlanRestore(IEnumerable<FirewallRecord> records) => new(Guid.NewGuid(), DateTime.UtcNow, _backend.OperatorId, _backend.MachineId, _backend.ProviderId, Array.Empty<FirewallCandidate>(), Array.AsReadOnly(records.ToArray()));
    void Request(FirewallPlan plan, bool restore)
    {
        RegistryPolicy.RequireFresh(plan.CreatedUtc, DateTime.UtcNow);
        var access = Access();
        // Because && binds tighter than ||, create qualification is demanded only for restores,
        // while an empty plan id or any identity mismatch always fails.
        if (!access.Administrator || restore && !access.CreateQualified || plan.Id == Guid.Empty || plan.Operator != _backend.OperatorId || plan.Machine != _backend.MachineId || plan.Provider != _backend.ProviderId) throw new IOException("Firewall privilege no longer verifies: " + access.Message);
    }
    void Binding(FirewallRecord r) { if (r.Operator != _backend.OperatorId || r.Machine != _backend.MachineId || r.Provider != _backend.ProviderId) throw new IOException("Firewall backup belongs to another account or machine"); }
    public async Task<IReadOnlyList<FirewallOutcome>> BackupAsync(FirewallPlan plan, CancellationToken token = default)
    {
        // Copying Items means the caller's later edits to its list can't change what is backed up.
        plan = plan with { Items = [.. plan.Items] };
        await mutation.WaitAsync(token).ConfigureAwait(false);
        // The token only cancels waiting for the semaphore, and once it is acquired the work runs
        // with CancellationToken.None.
        try { return await Task.Run<IReadOnlyList<FirewallOutcome>>(() => BackupCore(plan), CancellationToken.None).ConfigureAwait(false); } finally { mutation.Release(); }
    }
    public async Task<IReadOnlyList<FirewallOutcome>> RestoreAsync(FirewallPlan plan, CancellationToken token = default)
    {
        plan = plan with { Records = [.. plan.Records] };
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try { return await Task.Run<IReadOnlyList<FirewallOutcome>>(() => RestoreCore(plan), CancellationToken.None).ConfigureAwait(false); } finally { mutation.Release(); }
    }
    public Task<IReadOnlyList<FirewallOutcome>> ObserveAsync(IReadOnlyList<Guid> ids, CancellationToken token = default) => Task.Run<IReadOnlyList<FirewallOutcome>>(() =>
    {
        var state = _repository.Page(int.MaxValue, token);
        // A failed read yields one outcome with a default id and the joined warnings.
        if (state.IsFailed) return new FirewallOutcome[] { new(default, null, "Failed", string.Join("; ", state.Warnings)) };
        var ledger = state.Records.ToDictionary(static r => r.Id);
        // Ids missing from the ledger fall back to a direct read only when the repository reports
        // a unique rule; output follows the order of ids.
        return ids.Select(id => ledger.TryGetValue(id, out var r) ? Observed(r) : _repository.UniqueRule(id) ? Observed(_repository.Read(id)) : new FirewallOutcome(id, null, "Failed", "Firewall rule or backup ledger state is ambiguous")).ToArray();
    }, token);
}
