/*
 * Builds a removal plan from a recent scan, keeping only selected, eligible items, stamped with a
 * new id, the plan time and the scan time.
 */
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.Shortcuts;

public static class ShortcutPlanner
{
    public static ShortcutPlan Create(ShortcutScan scan, IEnumerable<string> selectedPaths, DateTime nowUtc)
    {
        // Accepts scans up to one minute ahead of nowUtc and at most 20 minutes old, so a scan at
        // 10:00 is rejected at 10:25.
        if (scan.FinishedUtc > nowUtc.AddMinutes(1) || nowUtc - scan.FinishedUtc > TimeSpan.FromMinutes(20)) throw new InvalidOperationException("Shortcut scan is stale");
        var paths = selectedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Path matching and de-duplication ignore case, keeping the first duplicate.
        var chosen = scan.Items.Where(item => paths.Contains(item.Path) &&
            item is { CanRemove: true, State: ShortcutTargetState.MissingLocal, Stamp: { Links: 1 } } &&
            item.Sha256.Length == 64).DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        return new ShortcutPlan(Guid.NewGuid(), nowUtc, scan.FinishedUtc, Array.AsReadOnly(chosen));
    }
}
