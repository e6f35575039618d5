/*
 * Drives a WPF screen for reviewing and cleaning browser data. The constructor fills Items with
 * placeholder "Not scanned" rows for five browsers and every data kind. A scan then replaces those
 * rows on the UI side with results that IBrowserCleanup produces on a worker thread. VisibleItems
 * is a filtered, sorted view over Items that feeds the commands and summaries. Each row's
 * selection change, and each busy change, funnels into Refresh, which re-queries every command and
 * raises the derived text properties. Cleaning needs the ConfirmClean callback, and afterwards
 * every row is invalidated, so a new scan is needed before the next clean.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.BrowserCleanup;

namespace SystemDoctor.App.ViewModels;

public sealed class BrowserCleanupViewModel : ObservableObject
{
    private string browserFilter = "All";
    private bool showUnavailable;
    private readonly IBrowserCleanup service;
    private bool busy;
    private bool reviewAvailable;
    private int activeTab;
    private string status = "Review browser data.";

    public IReadOnlyList<string> BrowserFilters { get; } = ["All", "Google Chrome", "Microsoft Edge", "Opera", "Opera GX", "Firefox", "Internet Explorer"];

    public BrowserCleanupViewModel(IBrowserCleanup service)
    {
        this.service = service;
        ScanCommand = new AsyncCommand(ScanAsync, Error, CanScan);
        CleanCommand = new AsyncCommand(CleanAsync, Error, CanClean);
        AllCommand = new RelayCommand(SelectVisible, CanSelectVisible);
        ExpandAllCommand = new RelayCommand(ExpandVisible, CanExpandVisible);
        CollapseAllCommand = new RelayCommand(CollapseVisible, CanCollapseVisible);
        NoneCommand = new RelayCommand(ClearSelection, CanClearSelection);
        // This must be registered before the placeholder rows are added so that they get
        // subscribed too. Clear raises a Reset event with no NewItems, which is why the empty
        // fallback is used.
        Items.CollectionChanged += (_, e) => { foreach (BrowserCleanupItemViewModel item in e.NewItems ?? Array.Empty<object>()) item.SelectionChanged += Refresh; };
        foreach (var browser in new[] { "Google Chrome", "Microsoft Edge", "Opera", "Opera GX", "Firefox" })
        foreach (var kind in Enum.GetValues<BrowserDataKind>())
            Items.Add(new(new(Guid.NewGuid(), browser, "Default", kind, BrowserCleanupState.NotScanned, "Run a scan to review this data.", "Not scanned", 0, 0)));
        // VisibleItems stays null until this call, so the summaries and commands that read it
        // cannot be evaluated earlier.
        InitializeView();
    }

    public ObservableCollection<BrowserCleanupItemViewModel> Items { get; } = [];
    public ObservableCollection<string> Results { get; } = [];
    public ICollectionView VisibleItems { get; private set; } = null!;

    public string BrowserFilter
    {
        get => browserFilter;
        set
        {
            // The change is ignored while busy, and names outside BrowserFilters are rejected. Set
            // returns false for an unchanged value, so the view is not rebuilt in that case.
            if (IsBusy || !BrowserFilters.Contains(value) || !Set(ref browserFilter, value)) return;
            ChangeView();
        }
    }

    public bool ShowUnavailable
    {
        get => showUnavailable;
        set
        {
            if (IsBusy || !Set(ref showUnavailable, value)) return;
            ChangeView();
        }
    }

    public int ActiveTab { get => activeTab; set => Set(ref activeTab, value); }

    public AsyncCommand ScanCommand { get; }
    public AsyncCommand CleanCommand { get; }
    public RelayCommand AllCommand { get; }
    public RelayCommand NoneCommand { get; }
    public RelayCommand ExpandAllCommand { get; }
    public RelayCommand CollapseAllCommand { get; }
    public Func<IReadOnlyList<BrowserCleanupItem>, Task<bool>>? ConfirmClean { get; set; }

    /// <summary>
    /// Refresh is called on each transition so the command buttons disable when a scan or clean
    /// starts and re-enable when it ends.
    /// </summary>
    public bool IsBusy { get => busy; private set { if (Set(ref busy, value)) { Raise(nameof(IsIdle)); Refresh(); } } }
    public bool IsIdle => !IsBusy;
    public string Status { get => status; private set => Set(ref status, value); }

    /// <summary>
    /// The selected count covers all of Items, not just the visible rows. ChangeView clears the
    /// selection whenever the filter changes, which keeps the two counts consistent.
    /// </summary>
    public string SelectionSummary => $"{Items.Count(x => x.IsSelected)} selected - {VisibleItems.Cast<BrowserCleanupItemViewModel>().Count(x => x.CanSelect)} visible";
    public bool IsViewEmpty => VisibleItems.IsEmpty;
    public bool ShowEmptyState => !IsBusy && reviewAvailable && IsViewEmpty;
    public string ViewSummary => $"{Enumerable.Count(VisibleItems.Cast<object>())} rows - {VisibleItems.Cast<BrowserCleanupItemViewModel>().Count(x => x.CanSelect)} selectable";
    /// <summary>
    /// The checks run in order, so the busy state outranks a missing review, and an existing
    /// selection outranks an empty filter.
    /// </summary>
    public string ActionHint => IsBusy ? "Cleaning browser data"
        : !reviewAvailable ? "Scan to review browser data"
        : Items.Any(x => x.IsSelected) ? "Review selected"
        : !VisibleItems.Cast<BrowserCleanupItemViewModel>().Any(x => x.CanSelect) ? "No selectable browser data in this filter"
        : "Select browser data to clean";

    private void Refresh()
    {
        ScanCommand.Refresh();
        CleanCommand.Refresh();
        AllCommand.Refresh();
        NoneCommand.Refresh();
        ExpandAllCommand.Refresh();
        CollapseAllCommand.Refresh();
        Raise(nameof(SelectionSummary));
        RefreshViewState();
    }

    private void Error(Exception e)
    {
        AppDiagnostics.Write("BrowserCleanup", e.ToString());
        Status = "Browser scan failed: " + e.Message;
        reviewAvailable = false;
        foreach (var item in Items) item.Invalidate();
        Refresh();
    }

    /// <summary>
    /// There is no busy guard here; ScanCommand relies on CanScan for that. On failure, Error drops
    /// reviewAvailable and invalidates the rows, and finally always clears the busy flag.
    /// </summary>
    public async Task ScanAsync()
    {
        IsBusy = true;
        try
        {
            // Only the service call runs off the UI thread. The await returns to the caller's
            // context before Items, which is bound to the view, is modified.
            var results = await Task.Run(() => service.Scan());
            Items.Clear();
            foreach (var b in results) Items.Add(new BrowserCleanupItemViewModel(b));
            reviewAvailable = true;
            Status = $"{results.Count} review items found. Select items, then choose Review Selected.";
        }
        catch (Exception e) { Error(e); }
        finally { IsBusy = false; }
    }

    public async Task CleanAsync()
    {
        // This repeats the CanClean checks because the method is public and can be called without
        // the command.
        if (IsBusy || !reviewAvailable || ConfirmClean == null) return;
        // Requiring CanSelect excludes rows that are still selected but have been invalidated or
        // are not Ready.
        var selected = Items.Where(x => x.IsSelected && x.CanSelect).Select(x => x.Item).ToArray();
        if (selected.Length == 0) return;
        IsBusy = true;
        try
        {
            // Returning inside try still runs finally, so the busy flag clears. reviewAvailable
            // stays true, so the user can adjust the selection and retry.
            if (!await ConfirmClean(selected)) { Status = "Cleanup cancelled."; return; }
            // This is cleared before the service runs, so a fresh scan is required afterwards even
            // if cleaning does not complete.
            reviewAvailable = false;
            var result = await Task.Run(() => service.Clean(selected));
            Results.Clear();
            foreach (var detail in result.Details) Results.Add(detail);
            // Index 1 switches the UI to the tab that shows Results.
            ActiveTab = 1;
            // The scanned states no longer match the disk after deletion. Invalidating makes every
            // row unselectable and shows "Scan required".
            foreach (var item in Items) item.Invalidate();
            Status = result.RecoveryRequired ? "Recovery may be required." : $"{result.RemovedFiles} removed. {result.KeptFiles} kept.";
        }
        finally { IsBusy = false; }
    }

    private void ChangeView()
    {
        // This keeps rows that are about to be hidden from staying selected. Each change fires
        // SelectionChanged, which triggers Refresh.
        foreach (var item in Items) item.IsSelected = false;
        VisibleItems.Refresh();
        Refresh();
    }

    private bool Filter(object o)
    {
        var item = (BrowserCleanupItemViewModel)o;
        if (BrowserFilter != "All" && item.Browser != BrowserFilter) return false;
        // For example, with ShowUnavailable false, a Firefox row in state NotFound is hidden even
        // when the filter is "Firefox".
        return ShowUnavailable || item.Item.State != BrowserCleanupState.NotFound;
    }

    private void InitializeView()
    {
        // The filter reads BrowserFilter and ShowUnavailable when it is evaluated, so changing
        // either only takes effect after VisibleItems.Refresh.
        VisibleItems = new ListCollectionView(Items) { Filter = Filter };
        VisibleItems.SortDescriptions.Add(new SortDescription("Browser", ListSortDirection.Ascending));
        // This sorts by the row's Kind string property, so kinds order alphabetically by display
        // text, not by enum value.
        VisibleItems.SortDescriptions.Add(new SortDescription("Kind", ListSortDirection.Ascending));
        // Adding or removing rows in Items updates the view, and this keeps the empty state and
        // hints in step.
        VisibleItems.CollectionChanged += (_, _) => RefreshViewState();
    }

    private void RefreshViewState()
    {
        Raise("IsViewEmpty");
        Raise("ShowEmptyState");
        Raise("ViewSummary");
        Raise("ActionHint");
    }

    private bool CanScan() => IsBusy == false;
    private bool CanClean() => !IsBusy && reviewAvailable && Items.Any(x => x.IsSelected);
    private void SelectVisible(object? a) { foreach (var item in VisibleItems.Cast<BrowserCleanupItemViewModel>().Where(x => x.CanSelect)) item.IsSelected = true; }
    private bool CanSelectVisible(object? a) => !IsBusy && reviewAvailable && VisibleItems.Cast<BrowserCleanupItemViewModel>().Any(x => x.CanSelect);
    private void ExpandVisible(object? a) { foreach (var item in VisibleItems.Cast<BrowserCleanupItemViewModel>()) item.IsExpanded = true; }
    private bool CanExpandVisible(object? a) => !IsBusy;
    private void CollapseVisible(object? a) { foreach (var item in VisibleItems.Cast<BrowserCleanupItemViewModel>()) item.IsExpanded = false; }
    private bool CanCollapseVisible(object? a) => !IsBusy;
    private void ClearSelection(object? a) { foreach (var item in Items) item.IsSelected = false; }
    private bool CanClearSelection(object? a) => !IsBusy;
}

public sealed class BrowserCleanupItemViewModel(BrowserCleanupItem item) : ObservableObject
{
    private bool selected;
    private bool expanded;
    /// <summary>
    /// A row starts current, and Invalidate turns this off permanently. Only a rescan, which
    /// creates new row objects, makes rows selectable again.
    /// </summary>
    private bool current = true;

    public BrowserCleanupItem Item { get; } = item;
    public string Browser => Item.Browser;
    public string Profile => Item.Profile;
    /// <summary>
    /// Only DownloadHistory gets a spaced name; other kinds use the enum member name.
    /// </summary>
    public string Kind => Item.Kind switch { BrowserDataKind.DownloadHistory => "Download history", _ => Item.Kind.ToString() };
    public string State => Item.State == BrowserCleanupState.NotScanned ? "Not scanned" : Item.State.ToString();
    public string Detail => Item.Detail;
    public string FriendlyState => !current ? "Scan required" : Item.State switch
    {
        BrowserCleanupState.Ready => "Ready",
        BrowserCleanupState.NotFound => "Not present",
        BrowserCleanupState.Blocked => "Close browser first",
        BrowserCleanupState.Unsupported => "Protected",
        _ => "Not scanned"
    };
    public string Effect => Item.Kind switch
    {
        BrowserDataKind.Cache => "Recreates cache on next visit",
        BrowserDataKind.History => "Removes visited pages",
        BrowserDataKind.DownloadHistory => "Removes the download list",
        _ => "Signs you out of websites"
    };
    public string Location => Item.Location;
    /// <summary>
    /// Counts are shown only for scanned Cache rows. For example, 120 files gives "120 files - "
    /// followed by the formatted byte size. Scanned non-cache kinds show "Not reviewed".
    /// </summary>
    public string Size => Item.State == BrowserCleanupState.NotScanned ? "Not scanned" : Item.Kind != BrowserDataKind.Cache ? "Not reviewed" : $"{Item.FileCount} files - {ByteSize.Format(Item.Bytes)}";
    public bool CanSelect => current && Item.State == BrowserCleanupState.Ready;
    internal void Invalidate()
    {
        current = false;
        // Clearing selection here fires SelectionChanged when the row was selected, so the parent
        // refreshes its commands.
        IsSelected = false;
        Raise(nameof(FriendlyState));
        Raise(nameof(CanSelect));
    }
    /// <summary>
    /// SelectionChanged fires only when the value actually changes, because Set returns false for
    /// an unchanged value.
    /// </summary>
    public bool IsSelected { get => selected; set { if (Set(ref selected, value)) SelectionChanged?.Invoke(); } }
    public bool IsExpanded { get => expanded; set => Set(ref expanded, value); }
    public event Action? SelectionChanged;
}
