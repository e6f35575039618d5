/*
 * Records for scan progress, single-file removal results, and a cleanup run summary whose totals
 * count only deleted outcomes.
 */
namespace SystemDoctor.Core.Cleanup;

public sealed record ScanProgress(string Message, int FilesInspected);

public sealed record FileRemoval(RemovalState State, string Message);
public sealed record CleanupOutcome(string Path, string CategoryId, RemovalState State, long Bytes, string Message);

public sealed record CleanupReport(
    Guid Id,
    DateTime StartedUtc,
    DateTime FinishedUtc,
    IReadOnlyList<CleanupOutcome> Outcomes,
    bool Cancelled,
    string? PersistenceError = null)
{
    /// <summary>
    /// Recomputed on every read by scanning Outcomes; outcomes in any other state are not counted.
    /// </summary>
    public int DeletedCount => Outcomes.Count(x => x.State == RemovalState.Deleted);
    /// <summary>
    /// Outcomes deleting 100 and 50 bytes plus one not deleted give 150; an empty list gives 0.
    /// </summary>
    public long DeletedBytes => Outcomes.Where(x => x.State == RemovalState.Deleted).Sum(x => x.Bytes);
}
