/*
 * Runs a quick cleanup in up to three stages (registry, then shortcuts, then files) and gathers
 * one stage result per stage that ran into a report. A semaphore lets only one run proceed at a
 * time. The readiness check runs at the start and again just before each stage removes anything.
 * Every stage scans using an exclusion list read once per run, plans from the removable items, and
 * executes that plan. Later stages are skipped after cancellation or once any stage reports
 * RecoveryRequired, and the shortcut and file stages run only for the All scope.
 */
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Shortcuts;

namespace SystemDoctor.Core.QuickClean;

public sealed class QuickCleanEngine
{
    /// <summary>
    /// A factory rather than an instance: it is invoked once per run, inside the file cleanup
    /// stage.
    /// </summary>
    private readonly Func<CleanupEngine> cleanup;
    private readonly IRegistryMaintenance? registry;
    private readonly IShortcutMaintenance? shortcuts;
    private readonly Func<IReadOnlyList<string>> exclusions;
    private readonly Func<bool> ready;
    /// <summary>
    /// Capacity one, so it works as a non-waiting lock around RunAsync.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public QuickCleanEngine(
        Func<CleanupEngine> cleanup, IRegistryMaintenance? registry,
        IShortcutMaintenance? shortcuts, Func<IReadOnlyList<string>> exclusions,
        Func<bool> ready)
    {
        this.cleanup = cleanup;
        this.registry = registry;
        this.shortcuts = shortcuts;
        this.exclusions = exclusions;
        this.ready = ready;
    }

    public async Task<QuickCleanReport> RunAsync(
        QuickCleanScope scope,
        IProgress<string>? progress = null,
        CancellationToken token = default)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no named value.
        if (!Enum.IsDefined(scope)) throw new ArgumentOutOfRangeException(nameof(scope));
        // A zero timeout makes a second concurrent call fail at once instead of queuing. Because
        // this sits before the try, a failed attempt never reaches the finally that releases the
        // gate. An already-cancelled token makes WaitAsync throw here, not return a cancelled
        // report.
        if (!await gate.WaitAsync(0, token))
            throw new InvalidOperationException("Quick Clean is already running.");
        var stages = new List<QuickCleanStage>();
        try
        {
            // A failed readiness check escapes the try uncaught; the finally still releases the
            // gate.
            RequireReady();
            // Snapshotted once so every stage excludes the same paths even if the source changes
            // mid-run.
            var omitted = exclusions().ToArray();
            // Evaluated between stages only; a RecoveryRequired stage halts everything after it.
            bool Stop() => token.IsCancellationRequested ||
                stages.Any(s => s.State == QuickCleanState.RecoveryRequired);
            // Cancellation is rethrown so the outer catch returns the stages gathered so far as a
            // cancelled report. Any other exception becomes a Partial stage with zero counts and
            // the exception message, and later stages still run.
            async Task Run(
                string name, Func<Task<QuickCleanStage>> action)
            {
                progress?.Report("Running " + name);
                try { stages.Add(await action()); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { stages.Add(new QuickCleanStage(name, QuickCleanState.Partial, 0, 0, e.Message)); }
            }
            await Run("Registry cleanup", async () =>
            {
                if (registry is null)
                    return new QuickCleanStage("Registry cleanup", QuickCleanState.NotPerformed,
                        0, 0, "Registry cleanup is unavailable.");
                // Without write access the stage is NotPerformed, and no scan is attempted.
                var access = await registry.ReadAccessAsync(token);
                if (!access.CanWrite) return new QuickCleanStage(
                    "Registry cleanup", QuickCleanState.NotPerformed, 0, 0, access.Message);
                var scan = await registry.ScanAsync(omitted, false, token);
                var plan = RegistryPolicy.Plan(scan, scan.Items.Where(i =>
                    i.CanRemove)
                    .Select(i => i.UnitId), DateTime.UtcNow);
                // Incomplete if the scan produced any warning or any coverage area was
                // Unavailable.
                var incomplete = scan.Warnings.Count > 0 ||
                    scan.Coverage.Any(c => c.State is
                        RegistryCoverageState.Unavailable);
                if (plan.Items.Count == 0) return new QuickCleanStage(
                    "Registry cleanup", incomplete
                        ? QuickCleanState.Partial : QuickCleanState.Completed,
                    0, 0, "No eligible registry candidates were found." +
                        (incomplete ? " The registry scan was incomplete." : ""));
                // Readiness and cancellation are rechecked after the scan, immediately before
                // anything is removed.
                RequireReady();
                token.ThrowIfCancellationRequested();
                var report = await registry.RemoveAsync(plan, omitted, token);
                var unknown = report.Outcomes.Any(o => o.CompletionUnknown);
                // The comparison relies on enum order: any state declared after Skipped counts as
                // a failure. For example, with 3 planned items, 3 outcomes, all at or below
                // Skipped, and a complete scan, the stage is Completed; with only 2 outcomes it is
                // Partial.
                var success = !incomplete && !report.Cancelled &&
                    report.Outcomes.Count == plan.Items.Count &&
                    !report.Outcomes.Any(o => o.State > RegistryActionState.Skipped);
                // An unknown completion outranks success and yields RecoveryRequired, which stops
                // the remaining stages.
                return new QuickCleanStage("Registry cleanup",
                    unknown ? QuickCleanState.RecoveryRequired :
                    success ? QuickCleanState.Completed : QuickCleanState.Partial,
                    report.RemovedCount, 0,
                    unknown ? "A registry operation completed on a thread that did not return a result."
                            : report.RemovedCount + " registry item(s) removed.");
            });
            if (scope == QuickCleanScope.All && !Stop())
                await Run("Shortcut cleanup", async () =>
                {
                    if (shortcuts is null)
                        return new QuickCleanStage("Shortcut cleanup", QuickCleanState.NotPerformed,
                            0, 0, "Shortcut cleanup is unavailable.");
                    var scan = await shortcuts.ScanAsync(omitted, token);
                    var plan = ShortcutPlanner.Create(scan, scan.Items
                        .Where(i => i.CanRemove).Select(i => i.Path), DateTime.UtcNow);
                    if (plan.Candidates.Count == 0) return new QuickCleanStage(
                        "Shortcut cleanup", scan.Warnings.Count > 0
                            ? QuickCleanState.Partial : QuickCleanState.Completed,
                        0, 0, "No eligible shortcut candidates were found.");
                    RequireReady();
                    token.ThrowIfCancellationRequested();
                    var report = await shortcuts.RemoveAsync(plan, omitted, token);
                    // A removal reported without a backup id is treated the same as an unknown
                    // completion.
                    var unknown = report.Outcomes.Any(o =>
                        o.CompletionUnknown ||
                        (o.BackupId is null && o.State == ShortcutOutcomeState.Removed));
                    var success = scan.Warnings.Count == 0 && !report.Cancelled &&
                        report.Outcomes.Count == plan.Candidates.Count &&
                        !report.Outcomes.Any(o => o.State > ShortcutOutcomeState.Skipped);
                    return new QuickCleanStage("Shortcut cleanup",
                        unknown ? QuickCleanState.RecoveryRequired :
                        success ? QuickCleanState.Completed : QuickCleanState.Partial,
                        report.RemovedCount, 0, report.RemovedCount + " shortcut(s) removed." +
                            (unknown ? " The operation completed on a thread that did not return a result." : ""));
                });
            if (scope == QuickCleanScope.All && !Stop())
                await Run("Cleanup", async () =>
                {
                    // A fresh engine comes from the factory on every run.
                    var engine = cleanup();
                    // Progress is not forwarded here, so callers see only the stage names reported
                    // by Run.
                    var scan = await engine.ScanAsync(omitted, progress: null, token);
                    token.ThrowIfCancellationRequested();
                    // The plan is limited to these three scan categories.
                    var plan = CleanupPlanner.Create(scan, new[]
                    {
                        "UserTemp",
                        "WindowsErrorReporting",
                        "Browser"
                    }, DateTime.UtcNow);
                    if (plan.Candidates.Count == 0) return new QuickCleanStage(
                        "Cleanup", scan.State == ScanState.Partial
                            ? QuickCleanState.Partial : QuickCleanState.Completed,
                        0, 0, "No eligible cleanup candidates were found.");
                    RequireReady();
                    var report = await engine.ExecuteAsync(plan, omitted, progress: null, token);
                    // Failure states are named explicitly here rather than compared by order.
                    var success =
                        scan.State != ScanState.Partial && !report.Cancelled &&
                        report.Outcomes.Count == plan.Candidates.Count &&
                        !report.Outcomes.Any(o =>
                            o.State is RemovalState.Failed or RemovalState.Blocked
                                or RemovalState.NotPerformed);
                    // A history persistence error forces RecoveryRequired even when every deletion
                    // succeeded. The error text is appended to the message.
                    return new QuickCleanStage("Cleanup",
                        report.PersistenceError is not null ? QuickCleanState.RecoveryRequired :
                        success ? QuickCleanState.Completed : QuickCleanState.Partial,
                        report.DeletedCount, report.DeletedBytes,
                        report.DeletedCount + " item(s) removed." +
                            (report.PersistenceError is null ? "" :
                                " History: " + report.PersistenceError));
                });
            // Marked cancelled if the token fired at any point, even after the last stage
            // finished.
            return new QuickCleanReport(stages, token.IsCancellationRequested);
        }
        catch (OperationCanceledException) { return new QuickCleanReport(stages, true); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Throws rather than returning false, so a failure aborts the whole run instead of recording a
    /// stage.
    /// </summary>
    private void RequireReady()
    {
        if (!ready()) throw new InvalidOperationException(
            "Verify application integrity before Quick Clean.");
    }
}
