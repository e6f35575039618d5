/*
 * Immutable records describe a cleanup scan: per-root outcomes with observed file and byte counts,
 * the scan's candidates and exclusions, and a plan that refers back to its scan by id and finish
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SystemDoctor.Core.Cleanup;

public sealed record RootScan(CleanupRoot Root, RootState State, int Skipped, string Message) {
    public int ObservedFiles { get; init; }
    public long ObservedBytes { get; init; }
}

public sealed record CleanupScan(
    Guid Id,
    DateTime StartedUtc,
    DateTime FinishedUtc,
    ScanState State,
    IReadOnlyList<CleanupCandidate> Candidates,
    IReadOnlyList<RootScan> Roots,
    IReadOnlyList<string> Exclusions);

public sealed record CleanupPlan(
    Guid Id,
    Guid ScanId,
    DateTime CreatedUtc,
    DateTime ScanFinishedUtc,
    IReadOnlyList<CleanupCandidate> Candidates,
    IReadOnlyList<CleanupRoot> Roots,
    IReadOnlyList<string> Exclusions,
    bool IsPartial) {
    /// <summary>
    /// Recomputed on each read by summing candidate stamp lengths; an empty candidate list gives
    /// zero.
    /// </summary>
    public long TotalBytes => Candidates.Sum(x => x.Stamp.Length);
}
