/*
 * Runs one scope of file cleanup as a guarded sequence: scan, prepare a review, then execute that
 * review with consent and record the outcome to history. One semaphore serialises scans,
 * executions and shell recovery. The service keeps the last issued scan and review, so each step
 * accepts only those exact objects. Execution writes an in-progress record first, may stop the
 * shell through a lease, runs the cleanup engine, restarts the shell if it stopped it, and writes
 * a final record. Deletions go through a wrapper that refuses them unless a delete authority
 * exists, and one exists only while an execution runs.
 */
using System.ComponentModel;
using System.IO;
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.Maintenance;

public sealed partial class MaintenanceService : IMaintenance
{
    private readonly CleanupEngine engine;
    private readonly IMaintenanceHistory history;
    private readonly IShellController? shell;
    private readonly Func<MaintenanceAccess> access;
    private readonly TimeProvider clock;
    /// <summary>
    /// Held for the whole of ScanAsync, ExecuteAsync and RecoverShellAsync, so these never overlap;
    /// Prepare reads its count to refuse work while one of them holds it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Each step accepts only these instances, matched by reference. A new scan clears both, and an
    /// execution clears both before it changes anything, so a review can run at most once.
    /// </summary>
    private CleanupScan? issuedScan;
    private MaintenanceReview? issuedReview;
    /// <summary>
    /// Non-null only between the write-ahead record and the end of ExecuteAsync; GuardedFiles reads
    /// it on every delete.
    /// </summary>
    private DeleteAuthority? authority;

    public MaintenanceScope Scope { get; }

    public MaintenanceService(MaintenanceScope scope, IReadOnlyList<CleanupRoot> roots,
        IMaintenanceFileAccess files, IProcessInspector processes,
        IMaintenanceHistory history, IShellController? shell,
        Func<MaintenanceAccess> access, TimeProvider? clock = null)
    {
        // Each scope admits only certain roots: Prefetch requires every root to be in the Prefetch
        // category, UserCaches forbids the Prefetch, ApplicationCrash and WindowsTemp categories,
        // and any other defined scope forbids IconCache and Thumbnail. An undefined scope or an
        // empty root list is also rejected.
        if (!Enum.IsDefined(scope) || roots.Count == 0 || roots.Any(r => scope switch
            {
                MaintenanceScope.Prefetch => r.CategoryId != "Prefetch",
                MaintenanceScope.UserCaches => r.CategoryId is "Prefetch" or "ApplicationCrash" or "WindowsTemp",
                _ => r.CategoryId is "IconCache" or "Thumbnail"
            }))
            throw new ArgumentException("The cleanup scope must match a non-empty set of safe roots.");
        if (scope == MaintenanceScope.UserCaches && shell is null)
            throw new ArgumentException("Top-level cleanup requires a shell controller.");
        Scope = scope; this.history = history; this.shell = shell; this.access = access;
        this.clock = clock ?? TimeProvider.System;
        // Each root record and its BlockingProcesses array is copied, so later changes to the
        // caller's arrays cannot reach the engine; a null array stays null.
        var safeRoots = roots.Select(r => r with { BlockingProcesses = r.BlockingProcesses?.ToArray() }).ToArray();
        // The lambda reads the field at each call rather than capturing its current value, so the
        // engine's deletions see whatever authority ExecuteAsync has set. InnerHistory discards
        // the engine's own history calls because this service writes its own records.
        engine = new CleanupEngine(safeRoots, new GuardedFiles(files, () => authority), processes,
            new InnerHistory(), this.clock);
    }

    public MaintenanceAccess CheckAccess() => access();

    public async Task<CleanupScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (!CheckAccess().CanScan) throw new UnauthorizedAccessException(CheckAccess().Message);
            // Both are cleared before scanning, so a failed or cancelled scan leaves nothing
            // issued.
            issuedReview = null;
            issuedScan = null;
            return issuedScan = await engine.ScanAsync(exclusions, cancellationToken: token).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    public MaintenanceReview Prepare(CleanupScan scan, IReadOnlyList<string> categories)
    {
        // This method does not take the gate. It refuses while a scan or execution holds it, and
        // it accepts only the scan most recently returned by ScanAsync.
        if (gate.CurrentCount == 0 || !ReferenceEquals(scan, issuedScan))
            throw new InvalidOperationException("Use the cleanup scan issued by this maintenance service.");
        var plan = CleanupPlanner.Create(scan, categories, clock.GetUtcNow().UtcDateTime);
        if (plan.Candidates.Count == 0) throw new InvalidOperationException("Select at least one safe category.");
        // The lists are copied into read-only arrays, so the sealed plan no longer shares lists
        // with the planner.
        var issued = plan with { Candidates = Array.AsReadOnly(plan.Candidates.ToArray()),
            Roots = Array.AsReadOnly(plan.Roots.ToArray()),
            Exclusions = Array.AsReadOnly(plan.Exclusions.ToArray()) };
        // Replaces any earlier review, so only the newest one can be executed.
        return issuedReview = new MaintenanceReview(issued.Id, Scope, issued);
    }

    public async Task<MaintenanceResult> ExecuteAsync(MaintenanceReview review, MaintenanceConsent consent,
        IReadOnlyList<string> exclusions, CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (!consent.RemoveFiles || Scope == MaintenanceScope.UserCaches && !consent.RestartExplorer)
                throw new InvalidOperationException("Explicit linked confirmation is required.");
            if (!CheckAccess().CanExecute) throw new UnauthorizedAccessException(CheckAccess().Message);
            if (!ReferenceEquals(review, issuedReview) || review.Scope != Scope)
                throw new InvalidOperationException("Use the review issued by this maintenance service.");
            var now = clock.GetUtcNow().UtcDateTime;
            // Rejects a scan that finished more than 20 minutes ago or more than one minute in the
            // future. For example, a scan finished at 10:00 fails at 10:21 (21 > 20), and a scan
            // stamped 10:02 fails at 10:00 because 10:02 is later than 10:01.
            if (now - review.Plan.ScanFinishedUtc > TimeSpan.FromMinutes(20) ||
                review.Plan.ScanFinishedUtc > now.AddMinutes(1))
                throw new InvalidOperationException("The review changed age; run a fresh scan.");
            token.ThrowIfCancellationRequested();
            var safeExclusions = exclusions.ToArray();
            // Only UserCaches takes a shell lease; the constructor guarantees a controller for
            // that scope. The lease is disposed when the method returns or throws.
            using var lease = Scope == MaintenanceScope.UserCaches ? shell!.Acquire() : null;
            issuedReview = null;
            issuedScan = null;
            var writeAhead = new MaintenanceRecord(review.Id, history.ProfileId, Scope, now, null,
                MaintenanceState.InProgress, review.Plan.Candidates.Count, null,
                Scope == MaintenanceScope.UserCaches ? ShellRecoveryState.Unknown : ShellRecoveryState.NotRequired,
                "No shell process is stopped, and no file has been modified.");
            // This record is written before any process is stopped or file removed, so an
            // interrupted run still leaves an in-progress entry. The final write passes true
            // instead of false.
            await history.WriteAsync(writeAhead, false, token).ConfigureAwait(false);
            // Created only after the write-ahead succeeds, so no deletion can happen without a
            // record on file.
            authority = new(Scope, shell, clock, review.Plan.ScanFinishedUtc);
            var cleanupStarted = false;
            var shellDriven = false;
            CleanupReport report;
            try
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    if (lease is not null)
                    {
                        // Set before StopAsync, so the shell is restarted even if stopping fails
                        // or is cancelled partway.
                        shellDriven = true;
                        await lease.StopAsync(token).ConfigureAwait(false);
                    }
                    // Set before the engine runs; an expected error after this point is recorded
                    // as RecoveryRequired, not NotPerformed, because files may already have
                    // changed.
                    cleanupStarted = true;
                    report = await engine.ExecuteAsync(review.Plan, safeExclusions, cancellationToken: token).ConfigureAwait(false);
                    writeAhead = writeAhead with {
                        Cleanup = report,
                        State = report.Cancelled || report.Outcomes.Any(o => o.State != RemovalState.Deleted) ?
                            MaintenanceState.Partial : MaintenanceState.Completed,
                        Note = Scope == MaintenanceScope.UserCaches ?
                            "Windows confirmed this shell cleanup-scope process is unavailable so that Explorer could not create conflicting handles." :
                            "This cleanup removed only confirmed application-owned lightweight files; shell processes stayed running."
                    };
                }
                catch (OperationCanceledException)
                {
                    // Cancellation produces a report that marks every candidate NotPerformed and
                    // the run cancelled.
                    report = new CleanupReport(review.Id, now, clock.GetUtcNow().UtcDateTime,
                        review.Plan.Candidates.Select(c => new CleanupOutcome(c.Path, c.CategoryId, RemovalState.NotPerformed, 0, "Cleanup stopped before this removal."))
                            .ToArray(), true);
                    writeAhead = writeAhead with { State = MaintenanceState.Partial,
                        Cleanup = report, Note = "Shell preparation was stopped and the sealed plan was not executed." };
                }
                catch (Exception error) when (Expected(error))
                {
                    // Exceptions that Expected does not match skip the handlers and the final
                    // write, but the finally blocks still restart a stopped shell, clear the
                    // authority and release the gate.
                    writeAhead = writeAhead with { State = cleanupStarted ? MaintenanceState.RecoveryRequired : MaintenanceState.NotPerformed,
                        Note = "Maintenance could not finish: " + error.Message + (cleanupStarted ? ". File changes may have completed and the shell may still need recovery." : "") };
                }
            }
            finally
            {
                if (shellDriven)
                {
                    // Shell recovery runs whatever the cleanup outcome was. A false result or a
                    // matched exception leaves the shell in RecoveryRequired, and that also raises
                    // the overall state to RecoveryRequired.
                    try { writeAhead = writeAhead with { Shell = await shell!.EnsureRunningAsync().ConfigureAwait(false) ? ShellRecoveryState.Running : ShellRecoveryState.RecoveryRequired }; }
                    catch (Exception error) when (Expected(error))
                    {
                        writeAhead = writeAhead with { Shell = ShellRecoveryState.RecoveryRequired, Note = writeAhead.Note + " Shell recovery failed: " + error.Message };
                    }
                    if (writeAhead.Shell != ShellRecoveryState.Running)
                        writeAhead = writeAhead with { State = MaintenanceState.RecoveryRequired,
                            Note = writeAhead.Note + " No other maintenance item is blocked by the shell." };
                }
                else if (Scope == MaintenanceScope.UserCaches) writeAhead = writeAhead with { Shell = ShellRecoveryState.Unknown };
            }
            writeAhead = writeAhead with { FinishedUtc = clock.GetUtcNow().UtcDateTime };
            try
            {
                // CancellationToken.None lets the outcome be recorded even after the caller's
                // token fires. A failed write still returns the record, together with the error
                // message.
                await history.WriteAsync(writeAhead, true, CancellationToken.None).ConfigureAwait(false);
                return new(writeAhead);
            }
            catch (Exception error) when (Expected(error)) { return new(writeAhead, error.Message); }
        }
        finally { authority = null; gate.Release(); }
    }

    public Task<MaintenanceHistoryRead> ReadHistoryAsync(CancellationToken token = default) => history.ReadAsync(token);

    public async Task<bool> RecoverShellAsync()
    {
        if (Scope != MaintenanceScope.UserCaches || shell is null)
            throw new UnauthorizedAccessException("Only system cleanup uses the Explorer shell controller.");
        // Takes the gate so recovery cannot run while an execution is stopping or restarting the
        // shell.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await shell.EnsureRunningAsync().ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Matching uses `is`, so derived types such as FileNotFoundException and
    /// ObjectDisposedException count as expected too.
    /// </summary>
    internal static bool Expected(Exception e) => e is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException;

    private sealed class InnerHistory : ICleanupHistory
    {
        public Task BeginAsync(CleanupPlan plan, CancellationToken token) => Task.CompletedTask;
        public Task CompleteAsync(CleanupReport report, CancellationToken token) => Task.CompletedTask;
    }

    private sealed partial class DeleteAuthority
    {
        private MaintenanceScope scope;
        private IShellController? shell;
        private TimeProvider clock;
        private DateTime scanFinished;
        /// <summary>
        /// Set by Revoke along with Reason.
        /// </summary>
        private bool revoked;

        public DeleteAuthority(MaintenanceScope scope, IShellController? shell, TimeProvider clock,
            DateTime scanFinished)
        {
            this.scope = scope;
            this.shell = shell;
            this.clock = clock;
            this.scanFinished = scanFinished;
            // The default reason, reported if a deletion is refused before any revocation.
            Reason = "Maintenance is no longer active.";
        }

        public string Reason { get; private set; }
        /// <summary>
        /// Returns false so that a check returning bool can end with a call to this method.
        /// </summary>
        private bool Revoke(string reason) { Reason = reason; revoked = true; return false; }
    }

    private sealed class GuardedFiles(IMaintenanceFileAccess inner, Func<DeleteAuthority?> getAuthority) : ICleanupFileAccess
    {
        public IEnumerable<string> Enumerate(CleanupRoot root, CancellationToken token) => inner.Enumerate(root, token);
        public FileStamp Capture(CleanupRoot root, string path) => inner.Capture(root, path);
        public FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate)
        {
            var authority = getAuthority();
            if (authority is null) return new FileRemoval(RemovalState.Failed, "Maintenance is no longer active.");
            if (!authority.Check()) return new FileRemoval(RemovalState.Failed, authority.Reason);
            // The authority's Check is also handed to the inner delete. A failure that happens
            // while the check now fails reports the authority's reason instead of the file-level
            // message.
            var result = inner.DeleteUnchanged(root, candidate, authority.Check);
            return result.State == RemovalState.Failed && !authority.Check() ?
                result with { Message = authority.Reason } : result;
        }
    }
}
