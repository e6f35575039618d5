/*
 * Names one backup by id, root, original path, hash and time, without its content, target, stamp
 * or state.
 */
namespace SystemDoctor.Core.Shortcuts;

public sealed record ShortcutRestoreRequest
(
    Guid Id,
    string RootId,
    string RootPath,
    string OriginalPath,
    string Sha256,
    DateTime BackedUpUtc
)
{
    /// <summary>
    /// Arguments go by position, so their order must match the record's constructor parameters.
    /// </summary>
    public static ShortcutRestoreRequest FromBackup(ShortcutBackup backup) =>
        new(
            backup.Id,
            backup.RootId,
            backup.RootPath,
            backup.OriginalPath,
            backup.Sha256,
            backup.BackedUpUtc
        );
}
