/*
 * Bundles a read-only list of shortcut backups with a list of warning strings.
 */
namespace SystemDoctor.Core.Shortcuts;

public sealed record ShortcutBackupRead
(
    IReadOnlyList<ShortcutBackup> Entries,
    IReadOnlyList<string> Warnings
);
