/*
 * Shortcut maintenance: scan, remove by plan, read backups and restore reviewed requests. Scan,
 * remove and restore each take an exclusion list, and every call is asynchronous and cancellable.
 */
namespace SystemDoctor.Core.Shortcuts;

public interface IShortcutMaintenance
{
    Task<ShortcutScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default);
    Task<ShortcutOperationReport> RemoveAsync(ShortcutPlan plan, IReadOnlyList<string> exclusions, CancellationToken token = default);
    Task<ShortcutBackupRead> ReadBackupsAsync(CancellationToken token = default);
    Task<ShortcutOperationReport> RestoreAsync(IReadOnlyList<ShortcutRestoreRequest> reviewed, IReadOnlyList<string> exclusions, CancellationToken token = default);
}
