/*
 * Cleanup runs in two steps that share the constructor's roots, file access, process check,
 * history and clock. A scan produces a plan, and execution later replays that plan. Before
 * deleting anything, execution checks each candidate again against the current root settings, the
 * exclusions and its age. A plan that is stale, or that has no candidates, is refused before the
 * history is told anything. Each candidate yields exactly one outcome, even after cancellation,
 * and the finished report is handed to the history.
 */
using System.Collections.ObjectModel; using System.ComponentModel; using System.IO; using System.Linq;
using System.IO.Enumeration;
using SystemDoctor.Core.FileTools;
namespace SystemDoctor.Core.Cleanup;
public sealed partial class CleanupEngine(IReadOnlyList<CleanupRoot> roots, ICleanupFileAccess files, IProcessInspector processes, ICleanupHistory history, TimeProvider? timeProvider = null)
{
    readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    public Task<CleanupScan> ScanAsync(IReadOnlyList<string> exclusions, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default) => Task.Run(() => Scan([.. exclusions], progress, cancellationToken));

    public async Task<CleanupReport> ExecuteAsync(CleanupPlan plan, IReadOnlyList<string> currentExclusions, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var start = clock.GetUtcNow().UtcDateTime;
        // A plan expires 20 minutes after its scan. If the scan time is more than one minute in
        // the future it is also refused. For example, a scan that finished 21 minutes before start
        // throws here.
        if (start - plan.ScanFinishedUtc > TimeSpan.FromMinutes(20) || plan.ScanFinishedUtc > start.AddMinutes(1))
            throw new InvalidOperationException("Cleanup plan expired. Rescan before cleaning.");
        if (plan.Candidates.Count == 0)
            throw new InvalidOperationException("Cleanup plan contains no candidates.");
        // History is started only after both plan checks pass. If this call throws, no file has
        // been touched.
        await history.BeginAsync(plan, cancellationToken).ConfigureAwait(false);
        // When several roots share an Id, only the first one is used. Ids are matched ordinally,
        // so they are case-sensitive.
        var currentById = roots
            .GroupBy(r => r.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Exclusions saved with the plan and exclusions added since both apply.
        var exclusions = plan.Exclusions.Concat(currentExclusions).ToArray();
        // The loop gets CancellationToken.None so it always visits every candidate. After
        // cancellation the remaining candidates are recorded as Skipped instead of being dropped.
        var outcomes = await Task.Run(() =>
        {
            var list = new List<CleanupOutcome>();
            foreach (var c in plan.Candidates)
            {
                FileRemoval r;
                if (cancellationToken.IsCancellationRequested)
                {
                    r = new FileRemoval(RemovalState.Skipped, "Cancellation requested.");
                }
                else
                {
                    // Every rule is checked again with current data: the root must exist, still
                    // allow deletion and have the same category. The file name must match the root
                    // pattern, compared case-insensitively. The age is measured against a fresh
                    // clock reading.
                    if (!currentById.TryGetValue(c.RootId, out var root) ||
                        !root.CanDelete ||
                        root.CategoryId != c.CategoryId ||
                        !CleanupPolicy.IsWithin(c.Path, root.Path) ||
                        !FileSystemName.MatchesSimpleExpression(root.Pattern.AsSpan(), Path.GetFileName(c.Path).AsSpan(), true) ||
                        CleanupPolicy.IsExcluded(c.Path, exclusions) ||
                        !CleanupPolicy.IsOldEnough(c.Stamp, root.MinimumAgeDays, clock.GetUtcNow().UtcDateTime))
                        r = new FileRemoval(RemovalState.Blocked, "Plan no longer matches current safety rules.");
                    else if (processes.IsAnyRunning(root.BlockingProcesses ?? []))
                        r = new FileRemoval(RemovalState.Blocked, "Required process is running.");
                    else r = files.DeleteUnchanged(root, c);
                }
                // Freed bytes are counted only for Deleted outcomes; every other state records 0.
                list.Add(new CleanupOutcome(c.Path, c.CategoryId, r.State, r.State == RemovalState.Deleted ? c.Stamp.Length : 0, r.Message));
                // Progress is reported every 32 items and once more at the last one, so 70
                // candidates report at 32, 64 and 70.
                if (list.Count % 32 == 0 || list.Count == plan.Candidates.Count)
                    progress?.Report(new($"Cleaning {list.Count:N0} of {plan.Candidates.Count:N0}", list.Count));
            }
            return list.AsReadOnly();
        }, CancellationToken.None).ConfigureAwait(false);
        var report = new CleanupReport(plan.Id, start, clock.GetUtcNow().UtcDateTime, outcomes, cancellationToken.IsCancellationRequested);
        // Completion uses CancellationToken.None so a cancelled run is still written to history. A
        // file-type failure is kept in the report rather than thrown, but any other exception
        // still propagates.
        try { await history.CompleteAsync(report, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) when (IsFileError(e)) { report = report with { PersistenceError = e.Message }; }
        return report;
    }
    static bool IsFileError(Exception e) => e is IOException or UnauthorizedAccessException or Win32Exception;
}
