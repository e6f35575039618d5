/*
 * Contracts that the cleanup code relies on. They cover enumerating, stamping and deleting files
 * under a cleanup root, recording history around a plan and its report, and traversing roots while
 * reporting problems through a warning callback. They also include a check for whether named
 * processes are running, plus outcome enums for single removals, whole roots and scans.
 */
namespace SystemDoctor.Core.Cleanup;

public interface ICleanupFileAccess
{
    IEnumerable<string> Enumerate(CleanupRoot root, CancellationToken cancellationToken);
    FileStamp Capture(CleanupRoot root, string path);
    FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate);
}

public interface ICleanupHistory
{
    Task BeginAsync(CleanupPlan plan, CancellationToken cancellationToken);
    Task CompleteAsync(CleanupReport report, CancellationToken cancellationToken);
}

public interface ICleanupTraversal
{
    IEnumerable<string> EnumerateAvailable(CleanupRoot root, CancellationToken token, Action<string> warning);
}

public interface IProcessInspector
{
    bool IsAnyRunning(IEnumerable<string> names);
}

public enum RemovalState
{
    Deleted,
    Skipped,
    Blocked,
    Failed,
    NotPerformed
}

public enum RootState
{
    Completed,
    NotFound,
    Blocked,
    Partial,
    Unavailable
}

public enum ScanState
{
    NotScanned,
    Completed,
    Partial,
    Cancelled,
    Unavailable
}
