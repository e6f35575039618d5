namespace SystemDoctor.App;

public static class Strings
{
    public const string ShortcutImpact = "Removing deletes this shortcut after a backup of its exact file; it can be restored from Shortcut backups.";
    public const string ShortcutNoTarget = "(no file target)";
    public const string ShortcutCorruptRemovable = "Unreadable shortcut · can be removed after backup";
    public const string ShortcutCorruptReadOnly = "Unreadable shortcut or unavailable drive · read only";
    public const string ShortcutTargetMissing = "Target missing";
    public const string ShortcutNotLink = "Not a local file target · read only";
    public const string ShortcutNotCandidate = "Working shortcut · not a candidate";
    public const string ShortcutRestoreAvailable = "Removed · restore available";
    public const string ShortcutRecreated = "A shortcut is at the original place";
    public const string ShortcutBackupCorrupt = "Backup corrupt · cannot be restored";
    public const string ShortcutRestored = "Restored";
    public const string steust = "Choose a folder to diagnose";
    public const string steusf = "Choose a file to diagnose";
    public const string steur = "Choose where File tools keeps its recovery folder";
}
