/*
 * Result for one shortcut path, with an optional backup id; CompletionUnknown defaults to false.
 */
namespace SystemDoctor.Core.Shortcuts;

public sealed record ShortcutOutcome
(
    string Path,
    Guid? BackupId,
    ShortcutOutcomeState State,
    string Message,
    bool CompletionUnknown = false
);
