/*
 * Wraps one cleanup category for display and holds its scan totals, which start as placeholder
 * text. Apply fills them from a CleanupScan, ResetScan clears them and SetShortcutReview overrides
 * them. Each path then raises change notifications for the display properties that depend on the
 * changed fields. SizeText and SelectionHint compare the status string against fixed literals, so
 * those literals act as state markers and must stay in sync with the values assigned in Apply and
 * ResetScan.
 */
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.App.ViewModels;

public sealed class CleanupItemViewModel : ObservableObject
{
    private bool selected;
    private bool expanded;
    private long bytes;
    private long eligibleBytes;
    private int fileCount;
    private int readyFiles;
    private bool incomplete;
    private string status = "Scan to measure";
    private string locations = "Nothing scanned yet.";

    public CleanupItemViewModel(CleanupCategory category) { Category = category; }

    public CleanupCategory Category { get; }
    public string Id => Category.Id;
    public string Name => Category.Name;
    public string Group => Category.Group;
    public string Description => Category.Description;
    public bool CanSelect => Category.CanClean;
    public bool IsExpanded { get => expanded; set => Set(ref expanded, value); }
    public string SelectionHint => CanSelect ? (status == "Needs Administrator" ? "Needs Administrator" : "Select to clean")
        : Category.Capability + " is visible for context and does not run as a blind cleanup.";

    public string Capability => CanSelect ? "Safe cleanup" : Category.Capability;
    public string Glyph => Id switch
    {
        "UserTemp" => "🗂", "IconCache" => "🕘", "WindowsErrorReporting" => "🧾", "Thumbnail" => "🖼️", "ApplicationCrash" => "💥",
        "recyclebin" => "♻️", "WindowsSetupLeftovers" => "📦", "WindowsUpdateDownload" => "⬇️",
        _ => "•"
    };

    public bool IsSelected
    {
        get => selected;
        // A category that cannot be cleaned is always stored as unselected, and SelectionChanged
        // fires only when Set reports that the stored value changed.
        set { if (Set(ref selected, CanSelect && value)) SelectionChanged?.Invoke(this, EventArgs.Empty); }
    }

    public event EventHandler? SelectionChanged;
    public long ObservedBytes => bytes;
    public long EligibleBytes => eligibleBytes;
    public int FileCount => fileCount;
    /// <summary>
    /// Checks run in order: placeholder statuses show a dash, the recycle bin shows an item count,
    /// then byte sizes. For example, an incomplete scan with 2048 bytes reads "More than " plus the
    /// formatted size.
    /// </summary>
    public string SizeText => status is "Scan to measure" or "Already empty" ? "—"
        : Id == "recyclebin" ? fileCount == 0 ? "Empty" : $"{fileCount:N0} item(s)"
        : incomplete && bytes == 0 ? "Not available"
        : bytes <= 0 ? (fileCount == 0 ? status : ByteSize.Format(bytes))
        : (incomplete ? "More than " : "") + ByteSize.Format(bytes);
    public string CleanupSummary => CanSelect ? $"{readyFiles:N0} file(s) and {ByteSize.Format(eligibleBytes)} can be removed"
        : Category.Capability;
    public string StatusText => status;
    public string Locations => locations;

    public void ResetScan()
    {
        // Recycle bin figures survive a reset and keep their last applied values.
        if (Id == "recyclebin") return;
        bytes = 0; eligibleBytes = 0; fileCount = 0; readyFiles = 0; incomplete = false;
        status = "Scan to measure"; locations = "Nothing scanned yet.";
        RaiseScanProperties();
    }

    public void Apply(CleanupScan scan)
    {
        var roots = scan.Roots.Where(r => r.Root.CategoryId == Id).ToArray();
        var candidates = scan.Candidates.Where(c => c.CategoryId == Id).ToArray();

        // Observed and eligible bytes are intentionally separate.
        bytes = Math.Max(roots.Sum(r => r.ObservedBytes), candidates.Sum(c => c.Stamp.Length));
        fileCount = Math.Max(roots.Sum(r => r.ObservedFiles), candidates.Length);
        incomplete = roots.Any(r => r.State is RootState.Partial or RootState.Unavailable);
        // Only candidates under Completed or NotFound roots count as removable. Files under
        // Partial, Unavailable or Blocked roots still add to the observed size.
        var writable = roots.Where(r => r.State is RootState.Completed or RootState.NotFound).Select(r => r.Root.Id).ToHashSet();
        eligibleBytes = candidates.Where(c => writable.Contains(c.RootId)).Sum(c => c.Stamp.Length);
        readyFiles = candidates.Count(c => writable.Contains(c.RootId));
        // Precedence: no roots, then any Blocked root, then all NotFound, then the item count. A
        // nonzero count takes priority over the fallback "Already empty".
        status = roots.Length == 0 ? (CanSelect ? "Already empty" : Category.Capability)
            : roots.Any(r => r.State == RootState.Blocked) ? "Needs Administrator"
            : roots.All(r => r.State == RootState.NotFound) ? "Already empty"
            : fileCount != 0 ? $"{fileCount:N0} item(s)" : "Already empty";
        locations = roots.Length == 0 ? "This category uses only your selected items." :
            string.Join("\n\n", roots.Select(r => r.Root.Path + "\n" + r.Message));
        RaiseScanProperties();
    }

    private void RaiseScanProperties()
    {
        foreach (var property in new[] { nameof(SizeText), nameof(CleanupSummary), nameof(StatusText), nameof(Locations), nameof(ObservedBytes), nameof(EligibleBytes), nameof(FileCount), nameof(SelectionHint) })
            Raise(property);
    }

    /// <summary>
    /// Changes only the count and status. Byte totals stay as they were, and SelectionHint and
    /// Locations are not re-raised.
    /// </summary>
    public void SetShortcutReview(int count)
    {
        fileCount = count;
        status = "Review needed";
        Raise(nameof(SizeText));
        Raise(nameof(StatusText));
        Raise(nameof(CleanupSummary));
        Raise(nameof(FileCount));
    }
}
