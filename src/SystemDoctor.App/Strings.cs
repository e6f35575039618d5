namespace SystemDoctor.App;

/// <summary>
/// User-facing text. Some values are joined to other text, so their leading spaces and " · "
/// separators are part of the value.
/// </summary>
public static class Strings
{
    public const string ShortcutImpact = "Removing deletes this shortcut after a backup of its exact file; it can be restored from Shortcut backups.";
    public const string ShortcutNoTarget = "(no file target)";
    /// <summary>
    /// Text before " · " names the state; the part after it says whether the row can be changed.
    /// </summary>
    public const string ShortcutCorruptRemovable = "Unreadable shortcut · can be removed after backup";
    public const string ShortcutCorruptReadOnly = "Unreadable shortcut or unavailable drive · read only";
    public const string ShortcutTargetMissing = "Target missing";
    public const string ShortcutNotLocalTarget = "Not a local file target · read only";
    public const string ShortcutNotCandidate = "Working shortcut · not a candidate";
    public const string ShortcutRestoreAvailable = "Removed · restore available";
    public const string ShortcutRecreated = "A shortcut is at the original place";
    public const string ShortcutBackupCorrupt = "Backup corrupt · cannot be restored";
    public const string ShortcutRestored = "Restored";
    public const string DiagnoseFolderTitle = "Choose a folder to diagnose";
    public const string DiagnoseFileTitle = "Choose a file to diagnose";
    public const string RecoveryFolderTitle = "Choose where File tools keeps its recovery folder";
    public const string ServiceStartAutomaticDelayed = "Automatic (delayed start)";
    public const string ServiceStartAutomatic = "Automatic";
    public const string ServiceStartManual = "Manual";
    public const string ServiceStartDisabled = "Disabled";
    public const string ServiceUnavailable = "Unavailable";
    public const string StatusRunning = "Running";
    public const string StatusStopped = "Stopped";
    public const string ServiceStarting = "Starting";
    public const string ServiceStopping = "Stopping";
    public const string ServiceEligible = "Can be disabled";
    public const string ServiceBlocked = "Kept as it is";
    /// <summary>
    /// The leading space and trailing ": " let it sit between a status and a list of dependent
    /// service names.
    /// </summary>
    public const string ServiceDependents = " Required by: ";
    public const string ServiceRestoreAvailable = "Disabled; the original can be restored";
    public const string ServiceRestoreMatches = "Not changed; the service matches the original";
    public const string ServiceRestoreUnsafe = "Changed only in part; restore the original";
    public const string ServiceRestoreRestored = "Restored";
    public const string ServiceBackupCorrupt = "Unrecognised backup state";
    public const string ServiceNoBackupRequired = "No backup required";
    public const string ActionStatusDone = "Done";
    public const string ActionStatusFailed = "Failed";
    public const string MaintenanceScopeShell = "Explorer closes while these cache files are removed and starts again afterwards. Windows rebuilds the caches when they are needed.";
    public const string MaintenanceScopeShared = "These files are shared by everyone who uses this PC. Removed crash dumps can no longer help to investigate a recent crash.";
    public const string MaintenanceScopeUser = "Only the files listed here are removed. Windows creates them again when they are needed.";
    /// <summary>
    /// A plural noun shown after a count.
    /// </summary>
    public const string MaintenanceItems = "files";
}
