/*
 * Turns a finished cleanup scan into a deletion plan. It rejects a stale or unfinished scan, then
 * keeps only deletable roots. Candidates are filtered by category, root path, file-name pattern,
 * exclusions, age and link count, and deduplicated by volume and file id. Only roots that still
 * contribute a candidate are recorded.
 */
namespace SystemDoctor.Core.Cleanup;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;

/// <summary>
/// Volume plus FileId identify the disk object for deduplication; any Links value other than 1
/// drops the file from a plan.
/// </summary>
public sealed record FileStamp(ulong Volume, ulong FileId, long Length, DateTime LastWriteUtc, DateTime CreatedUtc, uint Links = 1);

public static class CleanupPlanner
{
    public static CleanupPlan Create(CleanupScan scan, IEnumerable<string> selectedCategories, DateTime nowUtc)
    {
        // A scan that finished 21 minutes before nowUtc throws, as does one stamped more than a
        // minute after nowUtc.
        if(scan.State is not (ScanState.Completed or ScanState.Partial) || nowUtc - scan.FinishedUtc > TimeSpan.FromMinutes(20) || scan.FinishedUtc > nowUtc.AddMinutes(1))
            throw new InvalidOperationException("Cleanup scan is not fresh and complete.");
        var selected = selectedCategories.ToHashSet(StringComparer.Ordinal);
        // Partial roots count only with AllowCapturedPartialCleanup; ToDictionary throws if two
        // kept roots share an Id.
        var roots = scan.Roots.Where(x => (x.State is RootState.Completed || x.State is RootState.Partial && x.Root.AllowCapturedPartialCleanup) && x.Root.CanDelete).Select(x => x.Root).ToDictionary(x => x.Id, StringComparer.Ordinal);

        // The same disk object may be reported under several roots; count it only once.
        // Hard links are deliberately out of cleanup scope.
        var candidates = scan.Candidates.Where(c => selected.Contains(c.CategoryId) &&
                                                      roots.TryGetValue(c.RootId, out var r) && r.CategoryId == c.CategoryId &&
                                                      CleanupPolicy.IsWithin(c.Path, r.Path) &&
                                                      FileSystemName.MatchesSimpleExpression(r.Pattern.AsSpan(), Path.GetFileName(c.Path).AsSpan(), true) &&
                                                      !CleanupPolicy.IsExcluded(c.Path, scan.Exclusions) &&
                                                      CleanupPolicy.IsOldEnough(c.Stamp, r.MinimumAgeDays, nowUtc) &&
                                                      c.Stamp.Links == 1)
                              .DistinctBy(c => (c.Stamp.Volume, c.Stamp.FileId));

        // Materializing once keeps the lazy filter from rerunning, so usedRootIds and the plan see
        // the same candidates.
        var stableCandidates = candidates.ToArray();
        var usedRootIds = stableCandidates.Select(c => c.RootId).ToHashSet(StringComparer.Ordinal);
        // The last argument flags the plan as partial whenever the scan was not fully Completed.
        return new CleanupPlan(Guid.NewGuid(), scan.Id, nowUtc, scan.FinishedUtc, Array.AsReadOnly(stableCandidates), Array.AsReadOnly(roots.Values.Where(r => usedRootIds.Contains(r.Id)).ToArray()), Array.AsReadOnly(scan.Exclusions.ToArray()), scan.State != ScanState.Completed);
    }
}
public sealed record CleanupCategory(string Id, string Name, string Group, string Description, bool Optional = false, bool CanClean = false, string Capability = "");
public sealed record CleanupRoot(string Id, string CategoryId, string Path, string Pattern = "*", int MinimumAgeDays = 0, bool CanDelete = false, bool Recurse = true, string[]? BlockingProcesses = null, bool AllowCapturedPartialCleanup = false);
