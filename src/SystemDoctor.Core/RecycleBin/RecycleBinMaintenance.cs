/*
 * Runs Recycle Bin cleanup as a three-step session: ScanAsync records the latest scan, Prepare
 * turns a selection from that exact scan into a plan, and ExecuteAsync consumes that exact plan,
 * deleting items through the backend and journaling the result. The semaphore gate lets only one
 * of these steps run at a time, and the current and issued fields tie each step to the one before
 * it. History reads bypass the gate and go straight to the journal.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace SystemDoctor.Core.RecycleBin;

public sealed class RecycleBinMaintenance : IRecycleBinMaintenance, IRecycleBinHistoryPaging
{
    private IRecycleBinBackend backend;
    private IRecycleBinJournal journal;
    /// <summary>
    /// Latest scan and the plan prepared from it; Prepare and ExecuteAsync accept only these exact
    /// instances, compared by reference.
    /// </summary>
    private RecycleBinScan? current;
    private RecycleBinPlan? issued;
    /// <summary>
    /// Single slot: a second concurrent ScanAsync or ExecuteAsync waits its turn, while Prepare
    /// throws instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public RecycleBinMaintenance(IRecycleBinBackend backend, IRecycleBinJournal journal)
    {
        this.backend = backend;
        this.journal = journal;
    }

    public async Task<RecycleBinScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Both are cleared before scanning, so older scans and plans are unusable even if the
            // backend scan throws or is cancelled.
            issued = null;
            current = null;
            return current = await Task.Run(() => backend.Scan(exclusions.ToArray(), token), token).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public RecycleBinPlan Prepare(RecycleBinScan scan, IReadOnlyList<RecycleBinCandidate> selected)
    {
        if (!gate.Wait(0)) throw new InvalidOperationException("Another Recycle Bin operation is already active.");
        try
        {
            // The reference check rejects copies and older scans; a scan that finished more than
            // 20 minutes ago also fails, so one finished 21 minutes ago is refused.
            if (!ReferenceEquals(scan, current) || DateTime.UtcNow - scan.FinishedUtc > TimeSpan.FromMinutes(20))
                throw new InvalidOperationException("Scan is stale; scan again before cleaning.");
            // Distinct drops repeats by the candidate type's equality, then each remaining item
            // must be the very object held in the scan, not an equal copy.
            var chosen = selected.Distinct().ToArray();
            if (chosen.Any(x => !scan.Items.Any(y => ReferenceEquals(x, y))))
                throw new InvalidOperationException("Selection contains items outside the current scan.");
            issued = new RecycleBinPlan(Guid.NewGuid(), DateTime.UtcNow, Array.AsReadOnly(chosen));
            return issued;
        }
        finally { gate.Release(); }
    }

    public async Task<RecycleBinReport> ExecuteAsync(
        RecycleBinPlan plan,
        bool irreversibleConsent,
        Func<IReadOnlyList<string>> liveExclusions,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(liveExclusions);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Clearing issued right after the check means a plan can be executed at most once,
            // even if this run later fails.
            if (!ReferenceEquals(plan, issued)) throw new InvalidOperationException("Plan was not prepared by this session.");
            issued = null;
            var started = DateTime.UtcNow;
            // An InProgress entry is journaled before any deletion so an interrupted run still
            // leaves a record; the final write below passes true instead.
            await Task.Run(() => journal.Write(new RecycleBinReport(plan.Id, started, null, "InProgress", plan.Items, [], null), false), token).ConfigureAwait(false);
            var outcomes = new List<RecycleBinOutcome>();
            foreach (var item in plan.Items)
            {
                if (token.IsCancellationRequested)
                {
                    outcomes.Add(new RecycleBinOutcome(item.Metadata.OriginalPath, RecycleBinOutcomeState.NotPerformed, 0, "Cancelled before the item was attempted."));
                    continue;
                }
                try
                {
                    // Exclusions are re-read for every item, so settings changed mid-run still
                    // protect the items not yet attempted.
                    var currentExclusions = liveExclusions();
                    if (RecycleBinPolicy.IsExcluded(item, currentExclusions))
                    {
                        outcomes.Add(new RecycleBinOutcome(item.Metadata.OriginalPath, RecycleBinOutcomeState.Kept, 0, "Safety settings changed after scan; left in Recycle Bin."));
                        continue;
                    }
                    // Without consent this throws into the filtered catch below, so each
                    // non-excluded item is kept rather than deleted.
                    if (!irreversibleConsent) throw new InvalidOperationException("Permanent deletion was not confirmed.");
                    // The callback lets the backend recheck cancellation and the live exclusions
                    // at the moment of removal.
                    outcomes.Add(await Task.Run(() => backend.RemoveUnchanged(item, () => !token.IsCancellationRequested && !RecycleBinPolicy.IsExcluded(item, liveExclusions())), token).ConfigureAwait(false));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only cancellation of this run's token lands here; other cancellations fall
                    // through to the general catch and are kept with their message.
                    outcomes.Add(new RecycleBinOutcome(item.Metadata.OriginalPath, RecycleBinOutcomeState.NotPerformed, 0, "Cancelled."));
                }
                catch (InvalidOperationException) when (!irreversibleConsent)
                {
                    outcomes.Add(new RecycleBinOutcome(item.Metadata.OriginalPath, RecycleBinOutcomeState.Kept, 0, "Left in Recycle Bin."));
                }
                catch (Exception ex)
                {
                    outcomes.Add(new RecycleBinOutcome(item.Metadata.OriginalPath, RecycleBinOutcomeState.Kept, 0, ex.Message));
                }
            }
            var removed = outcomes.Count(x => x.State == RecycleBinOutcomeState.Removed);
            // Completed when every planned item was removed, which includes an empty plan since 0
            // equals 0; NotPerformed when none was removed and no outcome is PairPartial;
            // otherwise Partial, e.g. 3 planned, 0 removed, one PairPartial gives Partial.
            var report = new RecycleBinReport(plan.Id, started, DateTime.UtcNow,
                removed == plan.Items.Count ? "Completed" : removed == 0 && outcomes.All(x => x.State != RecycleBinOutcomeState.PairPartial) ? "NotPerformed" : "Partial",
                plan.Items, outcomes, $"{plan.Items.Count} item(s) planned, {outcomes.Sum(x => x.Bytes)} bytes freed.");
            // CancellationToken.None makes sure the final report is written even after the run was
            // cancelled.
            await Task.Run(() => journal.Write(report, true), CancellationToken.None).ConfigureAwait(false);
            return report;
        }
        finally { gate.Release(); }
    }

    public Task<IReadOnlyList<RecycleBinReport>> ReadHistoryAsync(CancellationToken token = default) =>
        Task.Run(() => journal.Read(token), token);

    /// <summary>
    /// A negative page throws at once rather than inside the returned task; a journal without
    /// paging support returns its full history wrapped in a single page.
    /// </summary>
    public Task<RecycleBinHistoryPage> ReadHistoryPageAsync(int page, CancellationToken token = default) =>
        page < 0 ? throw new ArgumentOutOfRangeException(nameof(page)) :
            Task.Run(() => journal is IRecycleBinJournalPaging paging ? paging.ReadPage(page, token) :
                new RecycleBinHistoryPage(journal.Read(token), Array.Empty<string>(), 0, 1), token);
}
