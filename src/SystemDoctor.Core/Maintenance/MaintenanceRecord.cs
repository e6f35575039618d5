/*
 * Describes one maintenance run with its timing, state, planned file count and cleanup report, and
 * wraps it in a result whose error text defaults to null.
 */
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.Maintenance;

public sealed record MaintenanceRecord(
    Guid Id,
    string? ProfileId,
    MaintenanceScope Scope,
    DateTime StartedUtc,
    DateTime? FinishedUtc,
    MaintenanceState State,
    int PlannedFiles,
    CleanupReport? Cleanup,
    ShellRecoveryState Shell,
    string? Note)
{
    /// <summary>
    /// Both totals read zero while Cleanup is null.
    /// </summary>
    public int RemovedFiles => Cleanup?.DeletedCount ?? 0;
    public long RemovedBytes => Cleanup?.DeletedBytes ?? 0L;
}

public sealed record MaintenanceResult(
    MaintenanceRecord Record,
    string? PersistenceError = null);
