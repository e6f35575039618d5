/*
 * Immutable records for a recent-history scan: one item per found file, and the scan holding
 * items, profile id and warnings.
 */
using SystemDoctor.Core.FileTools;

namespace SystemDoctor.Windows.RecentHistory;

public sealed record HistoryFileItem(string Path, HistoryFileCategory Category, FileSnapshot Snapshot, bool CanClean, string Notice)
{
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// True only for items in the jump-list category.
    /// </summary>
    public bool PinsMayBeRemoved => Category == HistoryFileCategory.JumpLists;
}

public sealed record HistoryFileScan(Guid Id, DateTime CreatedUtc, string ProfileId, IReadOnlyList<HistoryFileItem> Items, IReadOnlyList<string> Warnings);
