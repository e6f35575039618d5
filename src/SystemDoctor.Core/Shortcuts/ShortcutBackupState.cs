/*
 * Shortcut backup, outcome and target states; each enum's first member is its default.
 */
namespace SystemDoctor.Core.Shortcuts;

public enum ShortcutBackupState { Prepared, Removed, NotRemoved, Restored, Corrupt }
public enum ShortcutOutcomeState { Removed, Restored, Skipped, Failed, NotPerformed }
public enum ShortcutTargetState { MissingLocal, Present, NetworkOrUnknown, Unavailable }
