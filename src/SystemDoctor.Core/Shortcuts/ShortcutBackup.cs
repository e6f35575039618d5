/*
 * Positional record carrying one shortcut backup's bytes, paths, target, stamp, hash and state;
 * Version is 1 unless given.
 */
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.Shortcuts;

public sealed record ShortcutBackup
(
    Guid Id,
    string RootId,
    string RootPath,
    string OriginalPath,
    string Target,
    FileStamp Stamp,
    byte[] Content,
    string Sha256,
    DateTime BackedUpUtc,
    ShortcutBackupState State,
    string Message,
    int Version = 1
);
