/*
 * Contracts for scoped maintenance runs built on the cleanup file-access types. The signatures
 * chain a run together: a scan feeds Prepare with the chosen categories, and the resulting review
 * is executed with consent and exclusions. Records are written to and read back from a history.
 * Storage keeps raw bytes keyed by Guid, with a listing that also returns a flag. A shell
 * controller hands out disposable leases that can stop the shell, and has a separate call to
 * ensure it is running again.
 */
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.Maintenance;

public interface IMaintenance
{
    MaintenanceScope Scope { get; }
    MaintenanceAccess CheckAccess();
    Task<CleanupScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default);
    MaintenanceReview Prepare(CleanupScan scan, IReadOnlyList<string> categories);
    Task<MaintenanceResult> ExecuteAsync(
        MaintenanceReview review,
        MaintenanceConsent consent,
        IReadOnlyList<string> exclusions,
        CancellationToken token = default);
    Task<MaintenanceHistoryRead> ReadHistoryAsync(CancellationToken token = default);
    Task<bool> RecoverShellAsync();
}

public interface IMaintenanceFileAccess : ICleanupFileAccess
{
    /// <summary>
    /// Overload of the base deletion that also takes a callback for authorizing the final delete.
    /// </summary>
    FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate, Func<bool> authorizeFinalDeletion);
}

public interface IMaintenanceHistory
{
    string ProfileId { get; }
    Task WriteAsync(MaintenanceRecord record, bool replace, CancellationToken token);
    Task<MaintenanceHistoryRead> ReadAsync(CancellationToken token);
}

public interface IMaintenanceStorage
{
    void Write(Guid id, byte[] bytes, bool replace);
    byte[] Read(Guid id);
    (IReadOnlyList<Guid>, bool) List(CancellationToken token);
}

public interface IShellController
{
    bool IsShellAbsent { get; }
    IShellLease Acquire();
    Task<bool> EnsureRunningAsync();
}

public interface IShellLease : IDisposable
{
    Task StopAsync(CancellationToken token);
}

public enum MaintenanceScope
{
    UserCaches,
    Prefetch,
    SystemCleanup
}

public enum MaintenanceState
{
    InProgress,
    Completed,
    Partial,
    NotPerformed,
    CompletionUnknown,
    RecoveryRequired
}

public enum ShellRecoveryState
{
    NotRequired,
    Unknown,
    Running,
    RecoveryRequired
}
