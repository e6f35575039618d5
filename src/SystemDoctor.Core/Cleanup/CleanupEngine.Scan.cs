/*
 * Walks each cleanup root in turn and captures a stamp for every file inside it that is not
 * excluded. Files at least as old as the root's minimum age become candidates. Each root records
 * its file count, bytes, skipped count and a state with a message. Progress is reported as each
 * root starts, after every 256th file inspected, and at the end.
 */
namespace SystemDoctor.Core.Cleanup;

public sealed partial class CleanupEngine
{
    CleanupScan Scan(string[] exclusions, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        // Taken once, so every root measures file age against the same instant, and it is stored
        // as the scan's start time.
        var started = clock.GetUtcNow().UtcDateTime;
        var candidates = new List<CleanupCandidate>();
        var results = new List<RootScan>();
        var inspected = 0;
        foreach (var root in roots)
        {
            if (cancellationToken.IsCancellationRequested) break;
            progress?.Report(new($"Scanning {root.Path}", inspected));
            int observed = 0, skipped = 0;
            long bytes = 0;
            var state = RootState.Completed;
            var message = "Scanned.";
            // A root counts as NotFound or Blocked only if it fails before any file was seen; a
            // later file error makes it Partial, or Unavailable if no file was observed.
            try
            {
                foreach (var path in files.Enumerate(root, cancellationToken))
                {
                    // Paths outside the root or matching an exclusion are counted as skipped and
                    // never captured.
                    if (!CleanupPolicy.IsWithin(path, root.Path) || CleanupPolicy.IsExcluded(path, exclusions)) { skipped++; continue; }
                    try
                    {
                        var stamp = files.Capture(root, path);
                        observed++;
                        bytes += stamp.Length;
                        if (CleanupPolicy.IsOldEnough(stamp, root.MinimumAgeDays, started)) candidates.Add(new(root.Id, root.CategoryId, path, stamp));
                    }
                    catch (Exception e) when (IsFileError(e)) { skipped++; }
                    // The counter runs across all roots and includes files whose capture failed,
                    // so the report after every 256 files shows the running total.
                    if (++inspected % 256 == 0) progress?.Report(new($"Scanning {root.Path}", inspected));
                }
            }
            catch (OperationCanceledException) { state = RootState.Partial; message = "Scan cancelled."; }
            catch (DirectoryNotFoundException) when (observed == 0 && skipped == 0) { state = RootState.NotFound; message = "Location not found."; }
            catch (UnauthorizedAccessException e) when (observed == 0 && skipped == 0) { state = RootState.Blocked; message = e.Message; }
            catch (Exception e) when (IsFileError(e)) { state = observed == 0 ? RootState.Unavailable : RootState.Partial; message = e.Message; }
            // The root's record is added whatever its state, so results lists every root visited
            // before any cancellation.
            results.Add(new RootScan(root, state, skipped, message) { ObservedFiles = observed, ObservedBytes = bytes });
        }
        // NotFound roots leave the scan Completed; a cancellation request outranks everything,
        // even one that arrives after the last root.
        var scanState = cancellationToken.IsCancellationRequested ? ScanState.Cancelled
            : results.Any(r => r.State is RootState.Partial or RootState.Blocked or RootState.Unavailable) ? ScanState.Partial : ScanState.Completed;
        progress?.Report(new("Scan finished", inspected));
        return new CleanupScan(Guid.NewGuid(), started, clock.GetUtcNow().UtcDateTime, scanState, candidates.AsReadOnly(), results.AsReadOnly(), exclusions);
    }
}
