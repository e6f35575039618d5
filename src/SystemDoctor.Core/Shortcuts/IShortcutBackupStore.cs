/*
 * Creates, reads and updates the state of shortcut backups by Guid, and reads them all under a
 * token.
 */
namespace SystemDoctor.Core.Shortcuts;

public interface IShortcutBackupStore
{
    void Create(ShortcutBackup backup);
    ShortcutBackup Read(Guid id);
    void UpdateState(Guid id, ShortcutBackupState state, string message);
    ShortcutBackupRead ReadAll(CancellationToken token);
}
