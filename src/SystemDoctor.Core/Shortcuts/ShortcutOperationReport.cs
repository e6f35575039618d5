/*
 * Summarizes a shortcut operation as per-item outcomes plus a cancelled flag, counting removed and
 * restored outcomes on each access.
 */
namespace SystemDoctor.Core.Shortcuts;

public sealed record ShortcutOperationReport(IReadOnlyList<ShortcutOutcome> Outcomes, bool Cancelled)
{
    public int RemovedCount => Outcomes.Count(o => o.State == ShortcutOutcomeState.Removed);
    public int RestoredCount => Outcomes.Count(o => o.State == ShortcutOutcomeState.Restored);
}
