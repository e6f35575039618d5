/*
 * Lists the states a file-tools operation can report and the actions it can apply to a file or
 * folder.
 */
namespace SystemDoctor.Core.FileTools;

public enum FileAccessState
{
    Prepared,
    Applying,
    Renamed,
    Removed,
    Deleted,
    Repaired,
    Restoring,
    Restored,
    Skipped,
    Cancelled,
    DeletePending,
    RecoveryRequired
}

public enum FileAction
{
    Rename,
    RemoveToRecovery,
    DeleteEmptyFolder,
    ClearReadOnly,
    RepairAccess,
    RepairAttributesAccess
}
