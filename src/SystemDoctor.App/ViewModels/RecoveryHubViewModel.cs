/*
 * Backs a recovery hub list. The constructor takes delegates that reload data (refresh), produce
 * rows (build), report whether actions may run (available) and cancel child work. RefreshAsync and
 * ActAsync both run refresh, join its returned strings into Warnings, then call Rebuild to replace
 * Items with rows sorted newest first. A filtered ListCollectionView shows the rows that match the
 * chosen kind and the search text. One busy flag, shared by both flows, blocks overlapping runs,
 * freezes filter, search and mode changes, and re-evaluates every command when it flips.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using SystemDoctor.App.Infrastructure;

namespace SystemDoctor.App.ViewModels;

/// <summary>
/// One restorable entry: Action performs the recovery step and returns the status text to show, and
/// ActionCommand is assigned by the hub during Rebuild.
/// </summary>
public sealed class RecoveryHubItem
{
    public RecoveryHubItem(string key, string kind, string name,
        string original, string state, DateTime savedUtc, string actionLabel,
        bool canAct, Func<Task<string>> action)
    {
        Key = key; Kind = kind; Name = name;
        Original = original; State = state; SavedUtc = savedUtc;
        ActionLabel = actionLabel; CanAct = canAct; Action = action;
    }
    public string Key { get; }
    public string Kind { get; }
    public string Name { get; }
    public string Original { get; }
    public string State { get; }
    public DateTime SavedUtc { get; }
    public string ActionLabel { get; }
    public bool CanAct { get; }
    internal Func<Task<string>> Action { get; }
    /// <summary>
    /// Unset until Rebuild assigns it, so a row must pass through Rebuild before RefreshCommands
    /// touches it.
    /// </summary>
    public AsyncCommand ActionCommand { get; internal set; } = null!;
}

public sealed class RecoveryHubViewModel : ObservableObject, IDisposable
{
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> refresh;
    private readonly Func<IEnumerable<RecoveryHubItem>> build;
    private readonly Func<bool> available;
    private readonly Action cancelChildren;
    private CancellationTokenSource? cancellation;
    private bool busy, advanced;
    private string filter = "All", search = "", status = "Ready", warnings = "";

    public RecoveryHubViewModel(
        Func<CancellationToken, Task<IReadOnlyList<string>>> refresh,
        Func<IEnumerable<RecoveryHubItem>> build,
        Func<bool> available,
        Action cancelChildren)
    {
        Filters = ["All", "Recently deleted", "Cleaned snapshots", "Registry entries", "Quarantine", "Other"];
        Items = new ObservableCollection<RecoveryHubItem>();
        this.refresh = refresh;
        this.build = build;
        this.available = available;
        this.cancelChildren = cancelChildren;
        // A row passes when Filter is "All" or equals its Kind, and when Name plus a space plus
        // Original contains Search ignoring case; an empty Search matches every row.
        VisibleItems = new ListCollectionView(Items)
        {
            Filter = o => (Filter == "All" || ((RecoveryHubItem)o).Kind == Filter)
                && ((((RecoveryHubItem)o).Name + " " + ((RecoveryHubItem)o).Original)
                    .Contains(Search, StringComparison.OrdinalIgnoreCase))
        };
        // Refresh and the advanced toggle need an idle hub and available() returning true; Cancel
        // is enabled only while busy.
        RefreshCommand = new AsyncCommand(RefreshAsync, Error,
            () => IsIdle && available());
        CancelCommand = new RelayCommand(_ => { cancellation?.Cancel();
            cancelChildren(); }, _ => IsBusy);
        ToggleAdvancedCommand = new RelayCommand(_ => IsAdvanced = !IsAdvanced,
            _ => IsIdle && available());
    }

    public IReadOnlyList<string> Filters { get; }
    public ObservableCollection<RecoveryHubItem> Items { get; }
    public ICollectionView VisibleItems { get; }

    public string Filter
    {
        get => filter;
        set
        {
            // Values outside Filters and changes made while busy are dropped without notice.
            if (IsBusy || !Filters.Contains(value)) return;
            if (Set(ref filter, value))
            {
                // The view does not re-run its predicate on its own, and IsEmpty and CountText are
                // computed, so all three are refreshed or raised here.
                VisibleItems.Refresh();
                Raise(nameof(IsEmpty)); Raise(nameof(CountText));
            }
        }
    }

    public string Search
    {
        get => search;
        set
        {
            if (IsBusy) return;
            if (Set(ref search, value ?? ""))
            {
                VisibleItems.Refresh();
                Raise(nameof(IsEmpty)); Raise(nameof(CountText));
            }
        }
    }

    public bool IsEmpty => VisibleItems.IsEmpty;
    /// <summary>
    /// With 3 of 10 rows passing the filter this reads "3 of 10".
    /// </summary>
    public string CountText => $"{VisibleItems.Cast<object>().Count()} of {Items.Count}";
    public string ScopeNotice =>
        "Restorable from recycle and registry backups only. Earlier cleaning sessions have no original bytes here.";
    public string Warnings { get => warnings; private set => Set(ref warnings, value); }
    public string Status { get => status; private set => Set(ref status, value); }
    public bool IsBusy
    {
        get => busy;
        // Raising IsIdle and refreshing the commands when the flag flips is what enables and
        // disables the buttons.
        private set { if (Set(ref busy, value)) { Raise(nameof(IsIdle)); RefreshCommands(); } }
    }
    public bool IsIdle => IsBusy == false;
    public bool IsAdvanced
    {
        get => advanced;
        set { if (IsIdle && Set(ref advanced, value)) Raise(nameof(IsSimple)); }
    }
    public bool IsSimple => IsAdvanced == false;

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand ToggleAdvancedCommand { get; }

    public async Task RefreshAsync()
    {
        if (IsBusy) return;
        // Each run gets a fresh token source, and the previous one is disposed first.
        cancellation?.Dispose();
        cancellation = new();
        IsBusy = true;
        Status = "Working...";
        try
        {
            // An empty warning list joins to an empty string, which leads to the plain "Ready"
            // status.
            Warnings = string.Join(Environment.NewLine, await refresh(cancellation.Token));
            Rebuild();
            Status = Warnings.Length == 0 ? "Ready" : "Ready with warnings";
        }
        catch (OperationCanceledException) { Status = "Cancelled"; }
        catch (Exception exception) { Error(exception); }
        finally { IsBusy = false; }
    }

    public async Task ActAsync(RecoveryHubItem row)
    {
        // Rows left over from an earlier Rebuild are no longer in Items and are ignored.
        if (IsBusy || available() == false || row.CanAct == false
            || Items.Contains(row) == false) return;
        cancellation?.Dispose();
        cancellation = new();
        IsBusy = true;
        Status = row.ActionLabel + " \u2014 " + row.Name;
        try
        {
            var result = await row.Action();
            // Action receives no token, so cancellation is checked only after it completes, and
            // its result is then replaced by "Cancelled".
            cancellation.Token.ThrowIfCancellationRequested();
            Warnings = string.Join(Environment.NewLine, await refresh(cancellation.Token));
            Rebuild();
            Status = result;
        }
        catch (OperationCanceledException) { Status = "Cancelled"; }
        catch (Exception exception) { Error(exception); }
        finally { IsBusy = false; }
    }

    private void Rebuild()
    {
        // Newest SavedUtc comes first, and equal times fall back to ordinal Key order so the order
        // stays repeatable.
        var all = build()
            .OrderByDescending(r => r.SavedUtc)
            .ThenBy(r => r.Key, StringComparer.Ordinal)
            .ToArray();
        Items.Clear();
        foreach (var row in all)
        {
            // Each command captures its row; CanAct is fixed per row, while idle and available()
            // are checked each time.
            row.ActionCommand = new AsyncCommand(() => ActAsync(row), Error,
                () => IsIdle && available() && row.CanAct);
            Items.Add(row);
        }
        VisibleItems.Refresh();
        Raise(nameof(IsEmpty)); Raise(nameof(CountText));
    }

    /// <summary>
    /// Re-reads rows from build() without calling refresh, and is skipped while busy.
    /// </summary>
    public void SyncLoadedRows() { if (IsIdle) Rebuild(); }

    public void RefreshCommands()
    {
        RefreshCommand.Refresh();
        CancelCommand.Refresh();
        ToggleAdvancedCommand.Refresh();
        foreach (var item in Items) item.ActionCommand.Refresh();
    }

    private void Error(Exception exception)
    {
        Status = "Failed: " + exception.Message;
    }

    /// <summary>
    /// Cancels any running refresh or action before releasing the token source.
    /// </summary>
    public void Dispose()
    {
        cancellation?.Cancel();
        cancellation?.Dispose();
    }
}
