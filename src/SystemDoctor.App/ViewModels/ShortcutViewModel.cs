/*
 * Drives a shortcut-repair screen: it scans shortcuts through an optional maintenance service,
 * lets the user pick removable redirects or saved originals, asks for confirmation through
 * caller-supplied delegates, and then runs the removal or restore. Every long operation starts
 * with Begin, which creates a fresh cancellation source and sets IsBusy, and ends by clearing
 * IsBusy in a finally block. After any change, the scan is discarded, so the user must inspect
 * again before the next removal, and the backup list is re-read. Command availability and summary
 * texts are recomputed through RefreshSelection and RefreshCommands whenever selection, busy state
 * or data changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Shortcuts;

namespace SystemDoctor.App.ViewModels;

public sealed class ShortcutViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// When null, the screen stays read-only: CanMutate is false and RequireReady throws with the
    /// "unavailable" notice.
    /// </summary>
    private readonly IShortcutMaintenance? service;
    /// <summary>
    /// Invoked afresh on each scan, removal and restore, so the current exclusion list is passed
    /// each time rather than a copy taken at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> exclusions;
    /// <summary>
    /// Polled on every CanMutate and readiness check; nothing here observes it, so RefreshReadiness
    /// must be called when its answer changes.
    /// </summary>
    private readonly Func<bool> ready;
    /// <summary>
    /// Replaced by Begin on every operation; the null-forgiving uses below rely on Begin having run
    /// first.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Holds the last completed inspection; null before any scan and after every removal or
    /// restore, which makes TryPlan return null and disables removal until a rescan.
    /// </summary>
    private ShortcutScan? scan;
    private bool busy;
    private bool showAllInspected;
    private ShortcutItemViewModel? selectedItem;
    private string status = "Inspect shortcuts before removing any redirect.";
    private string scanNotice = "No scan has been recorded in this session.";
    private string backupNotice = "Backup rebuild strength has not been checked this session.";

    public ObservableCollection<ShortcutItemViewModel> Items { get; } = new();
    public ObservableCollection<ShortcutBackupViewModel> Backups { get; } = new();
    public ObservableCollection<ShortcutOutcome> Results { get; } = new();

    public ShortcutViewModel(
        IShortcutMaintenance? service,
        Func<IReadOnlyList<string>> exclusions,
        Func<bool> ready)
    {
        this.service = service;
        this.exclusions = exclusions;
        this.ready = ready;
        // Removable rows are shown unless ShowAllInspected is on, and rows are sorted by SortKey
        // with the highest first.
        var view = new ListCollectionView(Items);
        view.Filter = obj => ShowAllInspected || ((ShortcutItemViewModel)obj).CanRemove;
        view.SortDescriptions.Add(new SortDescription(
            nameof(ShortcutItemViewModel.SortKey),
            ListSortDirection.Descending));
        VisibleItems = view;
        // Filtering, sorting or item changes alter whether the view is empty, so the dependent
        // texts are re-raised.
        VisibleItems.CollectionChanged += (_, _) => RefreshView();
        ScanCommand = new AsyncCommand(ScanAsync, Error, () => CanMutate);
        // TryPlan builds a full plan on every can-execute check, so this command is enabled only
        // when the planner accepts the current selection and yields at least one candidate.
        RemoveCommand = new AsyncCommand(RemoveSelectedAsync, Error, () => CanMutate
            && TryPlan() is { Candidates.Count: > 0 });
        RestoreCommand = new AsyncCommand(
            RestoreSelectedAsync,
            Error,
            () => CanMutate && Backups.Any(item => item.IsSelected && item.CanRestore));
        RefreshBackupsCommand = new AsyncCommand(
            RefreshBackupsAsync,
            Error,
            () => IsBusy == false && service is not null);
        // Exceptions are caught inside the lambda and sent to Error, so a failure appears in
        // Status.
        RemoveOneCommand = new RelayCommand(async item => { try { await RemoveOneAsync((ShortcutItemViewModel)item!); } catch (Exception error) { Error(error); } }, _ => CanMutate);
        RestoreOriginalCommand = new RelayCommand(async id => { try { await RestoreOriginalAsync((Guid)id!); } catch (Exception error) { Error(error); } }, _ => CanMutate);
        CancelCommand = new RelayCommand(
            _ => cancellation?.Cancel(),
            _ => IsBusy);
        NoneCommand = new RelayCommand(
            _ =>
            {
                // Clears every row, including rows hidden by the filter.
                foreach (var item in Items)
                    item.IsSelected = false;
            },
            _ => IsBusy == false);
        AllCommand = new RelayCommand(
            _ =>
            {
                // Selects only the rows that pass the filter; with ShowAllInspected on, this also
                // selects rows that cannot be removed.
                foreach (var item in VisibleItems.Cast<ShortcutItemViewModel>())
                    item.IsSelected = true;
                // Resetting to null first makes the next assignment count as a change even when
                // the same row was already selected.
                SelectedItem = null;
                SelectedItem = VisibleItems.Cast<ShortcutItemViewModel>()
                    .FirstOrDefault(item => item.CanRemove);
            },
            _ => CanMutate && scan is not null
                && VisibleItems.Cast<ShortcutItemViewModel>().Any(item => item.CanRemove));
        ExpandAllCommand = new RelayCommand(
            _ =>
            {
                foreach (var item in Items)
                    item.IsExpanded = true;
            },
            _ => IsBusy == false);
        CollapseAllCommand = new RelayCommand(
            _ =>
            {
                foreach (var item in Items)
                    item.IsExpanded = false;
            },
            _ => IsBusy == false);
    }

    public ICollectionView VisibleItems { get; }
    public bool ShowAllInspected
    {
        get => showAllInspected;
        set
        {
            // Stops when the value is unchanged, which avoids needlessly re-filtering the view.
            if (!Set(ref showAllInspected, value))
                return;
            VisibleItems.Refresh();
            Raise(nameof(ViewTitle));
            RefreshView();
        }
    }

    public ShortcutItemViewModel? SelectedItem
    {
        get => selectedItem;
        set => Set(ref selectedItem, value);
    }

    public string ViewTitle => ShowAllInspected
        ? "Every inspected shortcut · read only, including current and ambiguous rows"
        : "Redirects found · grouped by shortcut location";
    public bool IsViewEmpty => VisibleItems.IsEmpty;
    public string EmptyMessage => scan is null
        ? "Scan first. Administrator permission and your explicit review are required before any change."
        : "This inspection returned no shortcut to show.";
    public AsyncCommand ScanCommand { get; }
    public AsyncCommand RemoveCommand { get; }
    public AsyncCommand RestoreCommand { get; }
    public AsyncCommand RefreshBackupsCommand { get; }
    public RelayCommand RemoveOneCommand { get; }
    public RelayCommand RestoreOriginalCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand NoneCommand { get; }
    public RelayCommand AllCommand { get; }
    public RelayCommand ExpandAllCommand { get; }
    public RelayCommand CollapseAllCommand { get; }

    public Func<ShortcutPlan, Task<bool>>? ConfirmRemove { get; set; }
    public Func<IReadOnlyList<ShortcutBackup>, Task<bool>>? ConfirmRestore { get; set; }

    public bool IsBusy
    {
        get => busy;
        private set
        {
            if (!Set(ref busy, value))
                return;
            Raise(nameof(IsIdle));
            Raise(nameof(ActionHint));
            RefreshCommands();
        }
    }

    public bool IsIdle => !IsBusy;
    /// <summary>
    /// All three conditions must hold: idle, a service present, and the external readiness check
    /// passing.
    /// </summary>
    private bool CanMutate => !IsBusy && service is not null && ready();
    public bool HasReadinessNotice => service is null || !ready();
    /// <summary>
    /// Yields an empty string only when a service exists and ready() is true; HasReadinessNotice is
    /// false in exactly that case.
    /// </summary>
    public string ReadinessNotice => service is null
        ? "Shortcut detection is unavailable in this build."
        : ready()
            ? ""
            : "Administrator permission is required before this action.";

    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    public string ScanNotice
    {
        get => scanNotice;
        private set => Set(ref scanNotice, value);
    }

    public bool BackupReadHasWarnings { get; private set; }

    public string BackupNotice
    {
        get => backupNotice;
        private set => Set(ref backupNotice, value);
    }

    /// <summary>
    /// For example, three inspected rows, two of which can be removed and one of which is selected,
    /// give "1 selected · 2 approval-ready · 3 inspected".
    /// </summary>
    public string SelectionSummary => $"{Items.Count(item => item.IsSelected)} selected · {Items.Count(item => item.CanRemove)} approval-ready · {Items.Count} inspected";

    public string ActionHint => IsBusy
        ? "Wait for the running review or change to finish."
        : scan is null
            ? "Run Inspect useful shortcuts, then review the proposed change."
            : Items.Any(item => item.IsSelected) == false
                ? (Items.Any(item => item.CanRemove)
                    ? "Select backed-up redirects to review."
                    : "No backed-up redirect seen on this inspection.")
                : "Review and approve before SystemDoctor updates shortcuts.";
    public string RestoreSelectionSummary => $"Selected originals {Backups.Count(item => item.IsSelected)}";

    public ShortcutOperationReport? LastReport { get; private set; }
    public bool HasResults => LastReport is not null;
    /// <summary>
    /// Counts outcomes that were not performed or failed; for example, two removals with one failed
    /// outcome and no cancellation give "2 updated · 0 restored · 1 need attention".
    /// </summary>
    public string ResultSummary => LastReport is null
        ? ""
        : $"{LastReport.RemovedCount} updated · {LastReport.RestoredCount} restored · {LastReport.Outcomes.Count(item => item.State is ShortcutOutcomeState.NotPerformed or ShortcutOutcomeState.Failed)} need attention" + (LastReport.Cancelled ? " · cancelled" : "");

    public async Task ScanAsync()
    {
        // Throws before the busy check, so an unready call fails loudly instead of returning
        // silently.
        RequireReady();
        if (IsBusy)
            return;
        Begin("Inspecting user Start Menu, desktop, and taskbar pins…");
        // Previous results are cleared before the await, so a cancelled or failed scan leaves an
        // empty list and no scan.
        scan = null;
        SelectedItem = null;
        // Going through the property refreshes the filter and the view texts.
        ShowAllInspected = false;
        Items.Clear();
        RefreshSelection();
        try
        {
            scan = await service!.ScanAsync(exclusions(), cancellation!.Token);
            foreach (var item in scan.Items)
            {
                var viewModel = new ShortcutItemViewModel(item);
                // Each row reports its own selection changes so the summaries and command states
                // stay current.
                viewModel.SelectionChanged += RefreshSelection;
                Items.Add(viewModel);
            }
            // Preselects the first removable row in sorted order, or nothing when none can be
            // removed.
            SelectedItem = VisibleItems.Cast<ShortcutItemViewModel>()
                .FirstOrDefault(item => item.CanRemove);
            ScanNotice = scan.Warnings.Count == 0
                ? "Scan completed with no warnings."
                : string.Join(" ", scan.Warnings);
            Status = $"Inspection returned {Items.Count(item => item.CanRemove)} change opportunities. Ambiguous rows stay visibly blocked.";
            RefreshSelection();
        }
        catch (OperationCanceledException)
        {
            Status = "Inspection cancelled before changing shortcuts.";
        }
        finally
        {
            // Clearing IsBusy also raises IsIdle and ActionHint and refreshes every command.
            IsBusy = false;
        }
    }

    public async Task RemoveSelectedAsync()
    {
        RequireReady();
        if (IsBusy)
            return;
        // A null plan means no scan exists or the planner rejected the selection.
        var plan = TryPlan()
            ?? throw new InvalidOperationException("Run and review an inspection before changing shortcuts.");
        // Returns without starting busy state when nothing would change or no confirmation
        // delegate is set.
        if (plan.Candidates.Count == 0 || ConfirmRemove is null)
            return;
        Begin("Waiting for your explicit approval…");
        try
        {
            if (!await ConfirmRemove(plan))
            {
                Status = "No change was approved. No shortcut was changed.";
                return;
            }
            // Honours a cancel pressed while the confirmation was open, before the service is
            // called.
            cancellation!.Token.ThrowIfCancellationRequested();
            Status = "Step 1 of 2 · snapshotting originals, then safely updating approved shortcuts…";
            SetReport(await service!.RemoveAsync(plan, exclusions(), cancellation.Token));
            // The scan is dropped after the service call, so the removal plan cannot be rebuilt
            // from stale data.
            scan = null;
            Items.Clear();
            ScanNotice = "Rescan before another change.";
            RefreshSelection();
            // Errors while re-reading backups are absorbed there, so the report already shown
            // stays in place.
            await RefreshAfterOperationAsync();
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled while preparing; no shortcut had been changed.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task RemoveOneAsync(ShortcutItemViewModel item)
    {
        if (CanMutate == false || item.CanRemove == false)
            return;
        SelectedItem = item;
        foreach (var candidate in Items)
            candidate.IsSelected = false;
        item.IsSelected = true;
        await RemoveSelectedAsync();
    }

    public async Task RestoreSelectedAsync()
    {
        RequireReady();
        if (IsBusy)
            return;
        // Only rows that are both selected and restorable are sent; other selected rows are
        // ignored.
        var requests = Backups
            .Where(item => item.IsSelected && item.CanRestore)
            .Select(item => item.Backup)
            .ToArray();
        if (requests.Length == 0 || ConfirmRestore is null)
            return;
        Begin("Waiting for a selection decision…");
        // The requests are built before confirmation, but the confirmation delegate is shown the
        // backups themselves.
        var backupRequests = new System.Collections.ObjectModel.ReadOnlyCollection<ShortcutRestoreRequest>(
            requests.Select(ShortcutRestoreRequest.FromBackup).ToArray());
        try
        {
            if (!await ConfirmRestore(requests))
            {
                Status = "No restore was selected. Nothing was changed.";
                return;
            }
            // A cancel pressed during confirmation stops here before anything is restored.
            cancellation!.Token.ThrowIfCancellationRequested();
            Status = "Restoring only your selected originals…";
            SetReport(await service!.RestoreAsync(
                backupRequests,
                exclusions(), cancellation.Token));
            scan = null;
            Items.Clear();
            ScanNotice = "Inspect again after a restore.";
            RefreshSelection();
            await RefreshAfterOperationAsync();
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled while preparing. Nothing was restored.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task RefreshBackupsAsync()
    {
        // Needs only a service, not readiness, because it reads backups without changing
        // shortcuts.
        if (IsBusy || service is null)
            return;
        Begin("Reading the exact original shortcuts this app has saved…");
        try
        {
            await ReadBackupsAsync();
            Status = "Backup list refreshed. No shortcut was changed.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task RestoreOriginalAsync(Guid id)
    {
        if (IsBusy)
            return;
        RequireReady();
        Begin("Rechecking the private original before retrying…");
        try
        {
            // A preview row may be stale. A single row can ask to retry one
            // saved original, but it cannot skip the exact fresh read.
            var currentRead = await service!.ReadBackupsAsync(cancellation!.Token);
            // A missing id raises an IOException, and duplicate ids make SingleOrDefault throw;
            // both reach the general catch and end in Status.
            var current = currentRead.Entries.SingleOrDefault(backup => backup.Id == id)
                ?? throw new IOException("Refresh: this original is not available.");
            // When the fresh read shows the backup already restored, the method stops without
            // calling the service.
            if (current.State == ShortcutBackupState.Restored)
            {
                Status = "That shortcut already points to its preserved original.";
                return;
            }
            // Readiness is checked again because it may have changed while the read was awaited.
            RequireReady();
            var request = ShortcutRestoreRequest.FromBackup(current);
            SetReport(await service.RestoreAsync(new[] { request }, exclusions(), cancellation.Token));
            scan = null;
            Items.Clear();
            RefreshSelection();
            await RefreshAfterOperationAsync();
        }
        catch (OperationCanceledException)
        {
            Status = "Cancelled while preparing. Nothing was restored.";
        }
        catch (Exception error)
        {
            Error(error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ReadBackupsAsync()
    {
        // The read completes before the list is cleared, so a failed read leaves the previous rows
        // in place.
        var read = await service!.ReadBackupsAsync(cancellation!.Token);
        Backups.Clear();
        foreach (var backup in read.Entries)
        {
            var item = new ShortcutBackupViewModel(backup);
            // Backup rows feed RestoreSelectionSummary and RestoreCommand through the same refresh
            // as shortcut rows.
            item.SelectionChanged += RefreshSelection;
            Backups.Add(item);
        }
        // Set without a change notification; bindings to it update only when they read it again.
        BackupReadHasWarnings = read.Warnings.Count > 0;
        BackupNotice = read.Warnings.Count > 0
            ? string.Join(" ", read.Warnings)
            : $"The rebuild-pack clients buttress the exact {Backups.Count} returned original(s) in memory. This reads SystemDoctor's own backup store only.";
        RefreshSelection();
    }

    private async Task RefreshAfterOperationAsync()
    {
        try
        {
            await ReadBackupsAsync();
        }
        catch (Exception error)
        {
            // Keeps the operation summary visible and appends the refresh error instead of
            // replacing it.
            Status = $"{ResultSummary} · refresh: {error.Message}";
        }
    }

    /// <summary>
    /// Copies outcomes into Results for binding and raises the report properties before
    /// ResultSummary is read into Status.
    /// </summary>
    private void SetReport(ShortcutOperationReport report)
    {
        LastReport = report;
        Results.Clear();
        foreach (var outcome in report.Outcomes)
            Results.Add(outcome);
        Raise(nameof(LastReport));
        Raise(nameof(HasResults));
        Raise(nameof(ResultSummary));
        Status = ResultSummary;
    }

    private ShortcutPlan? TryPlan()
    {
        if (scan is null)
            return null;
        try
        {
            // The current UTC time is passed with the scan and the selected paths.
            return ShortcutPlanner.Create(
                scan,
                Items.Where(item => item.IsSelected).Select(item => item.Path),
                DateTime.UtcNow);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Disposes the previous source before replacing it, so a token from an earlier operation is
    /// not reused and that source is not left undisposed.
    /// </summary>
    private void Begin(string message)
    {
        cancellation?.Dispose();
        cancellation = new CancellationTokenSource();
        IsBusy = true;
        Status = message;
    }

    private void RequireReady()
    {
        // The message is ReadinessNotice, which is non-empty in both failing cases.
        if (service is null || ready() == false)
            throw new InvalidOperationException(ReadinessNotice);
    }

    private void RefreshView()
    {
        Raise(nameof(IsViewEmpty));
        Raise(nameof(EmptyMessage));
        Raise(nameof(ActionHint));
    }

    /// <summary>
    /// Called from row selection events and after list changes, so both summaries, the view texts
    /// and command states move together.
    /// </summary>
    private void RefreshSelection()
    {
        Raise(nameof(SelectionSummary));
        Raise(nameof(RestoreSelectionSummary));
        RefreshView();
        RefreshCommands();
    }

    private void RefreshCommands()
    {
        ScanCommand.Refresh();
        RemoveCommand.Refresh();
        RestoreCommand.Refresh();
        RefreshBackupsCommand.Refresh();
        RemoveOneCommand.Refresh();
        RestoreOriginalCommand.Refresh();
        CancelCommand.Refresh();
        NoneCommand.Refresh();
        AllCommand.Refresh();
        ExpandAllCommand.Refresh();
        CollapseAllCommand.Refresh();
    }

    /// <summary>
    /// Public because readiness comes from outside; without this call, commands and notices keep
    /// the last evaluated state.
    /// </summary>
    public void RefreshReadiness()
    {
        Raise(nameof(HasReadinessNotice));
        Raise(nameof(ReadinessNotice));
        RefreshCommands();
    }

    public void Error(Exception error)
    {
        // Only the message is shown and the exception is not rethrown.
        Status = "Could not continue: " + error.Message;
    }

    public void Dispose()
    {
        // Cancels any running operation before disposing its source.
        cancellation?.Cancel();
        cancellation?.Dispose();
    }
}
