using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;

namespace SystemDoctor.App.ViewModels;

/// <summary>
/// The Registry page (and the registry admin windows): scan, filter by category or text, remove the selected entries after a
/// reviewed backup, and restore from the backup list. Backup pages and recovery checks appear where the service offers them.
/// </summary>
public sealed class RegistryViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// An empty Id means no category filter in Matches.
    /// </summary>
    private static readonly RegistryCategory AllCategories = new("", "All categories", true);
    private readonly IRegistryMaintenance service;
    private readonly Func<IReadOnlyList<string>> exclusions;
    private CancellationTokenSource? cancellation;
    private RegistryScan? scan;
    private RegistryAccess? access;
    /// <summary>
    /// This is never null, because the setter maps null to AllCategories.
    /// </summary>
    private RegistryCategory selectedCategory = AllCategories;
    private string searchText = "", status = "Scan to find registry entries that point to things that no longer exist.";
    private string scanNotice = "", backupNotice = "", resultSummary = "";
    private bool busy, includePrivacy;

    /// <summary>The page as the shell creates it: the current user's values, backups in dataDirectory\Registry.</summary>
    public RegistryViewModel(string dataDirectory, Func<IReadOnlyList<string>> exclusions)
        : this(new RegistryMaintenanceService(new CurrentUserRegistryBackend(),
            new RegistryBackupRepository(new RegistryBackupStorage(Path.Combine(dataDirectory, "Registry"))), null, true), exclusions) { }

    public RegistryViewModel(IRegistryMaintenance service, Func<IReadOnlyList<string>> exclusions)
    {
        this.service = service;
        this.exclusions = exclusions;
        // The filter is not re-run automatically, so RefreshView must run when the category or
        // search text changes.
        VisibleItems = new ListCollectionView(Items) { Filter = item => Matches((RegistryItemViewModel)item) };
        ScanCommand = new AsyncCommand(ScanAsync, Error, () => !IsBusy);
        RemoveCommand = new AsyncCommand(RemoveSelectedAsync, Error, () => !IsBusy && Items.Any(i => i.IsSelected));
        // RelayCommand runs the async lambda without awaiting a task. Exceptions are caught here
        // and reported through Error so they do not escape.
        RemoveOneCommand = new RelayCommand(async item => { try { await RemoveOneAsync((RegistryItemViewModel)item!); } catch (Exception error) { Error(error); } }, _ => !IsBusy);
        RestoreCommand = new AsyncCommand(RestoreSelectedAsync, Error, () => !IsBusy && Backups.Any(b => b.IsSelected));
        RefreshBackupsCommand = new AsyncCommand(RefreshBackupsAsync, Error, () => !IsBusy);
        // The paging commands exist only when the service implements paging. Next stops when
        // BackupPage + 1 reaches BackupPageCount.
        PreviousBackupsCommand = new AsyncCommand(() => PageAsync(-1), Error, () => !IsBusy && service is IRegistryBackupPaging { BackupPage: > 0 });
        NextBackupsCommand = new AsyncCommand(() => PageAsync(1), Error, () => !IsBusy && service is IRegistryBackupPaging p && p.BackupPage + 1 < p.BackupPageCount);
        // The check is offered only by services that support it, and only when a listed backup
        // needs recovery.
        CheckRecoveryCommand = new AsyncCommand(CheckRecoveryAsync, Error, () => !IsBusy && service is IRegistryRecoveryCheck && Backups.Any(b => b.Backup.State == RegistryBackupState.RecoveryRequired));
        CancelCommand = new RelayCommand(_ => cancellation?.Cancel(), _ => IsBusy);
        // All selects only the rows passing the filter. None clears every row, including hidden
        // ones. Non-selectable rows ignore both.
        AllCommand = new RelayCommand(_ => { foreach (var item in VisibleItems.Cast<RegistryItemViewModel>()) item.IsSelected = true; }, _ => !IsBusy);
        NoneCommand = new RelayCommand(_ => { foreach (var item in Items) item.IsSelected = false; }, _ => !IsBusy);
    }

    public ObservableCollection<RegistryItemViewModel> Items { get; } = [];
    public ICollectionView VisibleItems { get; }
    public ObservableCollection<RegistryBackupViewModel> Backups { get; } = [];
    public ObservableCollection<RegistryOutcome> Results { get; } = [];
    public IReadOnlyList<RegistryCoverage> Coverage { get; private set; } = [];
    public IReadOnlyList<RegistryCategory> Categories { get; } = [AllCategories, .. RegistryRules.Catalog];

    public AsyncCommand ScanCommand { get; }
    public AsyncCommand RemoveCommand { get; }
    public RelayCommand RemoveOneCommand { get; }
    public AsyncCommand RestoreCommand { get; }
    public AsyncCommand RefreshBackupsCommand { get; }
    public AsyncCommand PreviousBackupsCommand { get; }
    public AsyncCommand NextBackupsCommand { get; }
    public AsyncCommand CheckRecoveryCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand AllCommand { get; }
    public RelayCommand NoneCommand { get; }

    public Func<RegistryRemovalPlan, Task<bool>>? ConfirmRemove { get; set; }
    public Func<RegistryRestorePlan, Task<bool>>? ConfirmRestore { get; set; }

    /// <summary>Set by the admin windows that host this model over their own registry service.</summary>
    public bool IsHelpManager { get; init; }
    public bool IsMachineManager { get; init; }
    public bool IsComManager { get; init; }

    public bool HasBackupPaging => service is IRegistryBackupPaging;
    public string BackupPageNotice => (service as IRegistryBackupPaging)?.BackupPageNotice ?? "";
    public bool HasRecoveryCheck => service is IRegistryRecoveryCheck;

    public bool IsBusy
    {
        get => busy;
        private set { if (Set(ref busy, value)) { Raise(nameof(IsIdle)); RefreshCommands(); } }
    }
    public bool IsIdle => !IsBusy;

    public RegistryCategory SelectedCategory
    {
        get => selectedCategory;
        set { if (Set(ref selectedCategory, value ?? AllCategories)) RefreshView(); }
    }
    public string SearchText
    {
        get => searchText;
        set { if (Set(ref searchText, value ?? "")) RefreshView(); }
    }
    /// <summary>Also scan saved activity history (run and typed-address lists, 7-Zip path history).</summary>
    public bool IncludePrivacy { get => includePrivacy; set => Set(ref includePrivacy, value); }

    public string Status { get => status; private set => Set(ref status, value); }
    public string AccessText => access?.Message ?? "Access is checked when you scan.";
    public string ScanNotice { get => scanNotice; private set => Set(ref scanNotice, value); }
    public string BackupNotice { get => backupNotice; private set => Set(ref backupNotice, value); }
    public string ResultSummary { get => resultSummary; private set => Set(ref resultSummary, value); }
    /// <summary>
    /// The "shown" count enumerates the filtered view, so it follows the current category and
    /// search.
    /// </summary>
    public string SelectionSummary => $"{Items.Count(i => i.IsSelected)} selected · {Items.Count(i => i.CanSelect)} can be removed · {VisibleItems.Cast<object>().Count()} shown of {Items.Count}";
    public string RestoreSelectionSummary => $"{Backups.Count(b => b.IsSelected)} backups selected";

    public async Task ScanAsync()
    {
        if (IsBusy) return;
        Begin("Scanning your registry…");
        // Results are cleared before any await, so a cancelled or failed scan leaves nothing to
        // remove.
        Items.Clear();
        scan = null;
        try
        {
            // Access is read first because each row's selectability depends on CanWrite. Unknown
            // access counts as read-only.
            await ReadAccessAsync();
            scan = await service.ScanAsync(exclusions(), IncludePrivacy, cancellation!.Token);
            var writable = access?.CanWrite == true;
            foreach (var candidate in scan.Items)
            {
                // Read-only rows carry the access message as their explanation.
                var item = new RegistryItemViewModel(candidate, writable, writable ? "" : AccessText) { ReviewCommand = RemoveOneCommand, ReviewActionLabel = "Review and remove" };
                item.SelectionChanged += RefreshSelection;
                Items.Add(item);
            }
            Coverage = scan.Coverage;
            Raise(nameof(Coverage));
            ScanNotice = string.Join(" ", scan.Warnings);
            Status = $"Scan found {Items.Count(i => i.CanSelect)} entries that can be removed among {Items.Count} checked.";
            // Backups are refreshed within the same busy period.
            await ReadBackupsAsync();
        }
        catch (OperationCanceledException) { Status = "Scan cancelled."; }
        finally { End(); }
    }

    public async Task RemoveSelectedAsync()
    {
        if (IsBusy || scan is null || ConfirmRemove is null) return;
        // The plan is built from the scan by unit id, stamped with the current UTC time. An empty
        // plan returns without going busy.
        var plan = RegistryPolicy.Plan(scan, Items.Where(i => i.IsSelected).Select(i => i.Candidate.UnitId), DateTime.UtcNow);
        if (plan.Items.Count == 0) return;
        // The page goes busy before the confirmation dialog, so nothing else can start meanwhile.
        Begin("Waiting for your review…");
        try
        {
            if (!await ConfirmRemove(plan)) { Status = "Nothing was approved; the registry was not changed."; return; }
            Status = "Backing up, then removing the approved entries…";
            SetReport(await service.RemoveAsync(plan, exclusions(), cancellation!.Token));
            // After a removal the old results no longer reflect the registry, so a rescan is
            // required.
            scan = null;
            Items.Clear();
            ScanNotice = "Scan again before another removal.";
            await ReadBackupsAsync();
        }
        catch (OperationCanceledException) { Status = "Cancelled before the registry was changed."; }
        finally { End(); }
    }

    public async Task RemoveOneAsync(RegistryItemViewModel item)
    {
        if (IsBusy || !item.CanSelect) return;
        // Only this row stays selected, so the plan holds just this entry. RemoveSelectedAsync
        // repeats the busy check.
        foreach (var other in Items) other.IsSelected = false;
        item.IsSelected = true;
        await RemoveSelectedAsync();
    }

    public async Task RestoreSelectedAsync()
    {
        var requests = Backups.Where(b => b.IsSelected).Select(b => RegistryRestoreRequest.FromBackup(b.Backup)).ToArray();
        if (IsBusy || requests.Length == 0 || ConfirmRestore is null) return;
        // Each restore plan gets a new id and the current UTC time.
        var plan = new RegistryRestorePlan(Guid.NewGuid(), DateTime.UtcNow, requests);
        Begin("Waiting for your review…");
        try
        {
            if (!await ConfirmRestore(plan)) { Status = "Nothing was approved; nothing was restored."; return; }
            Status = "Restoring the selected backups…";
            SetReport(await service.RestoreAsync(plan, cancellation!.Token));
            // A restore changes the registry, so earlier scan results are discarded.
            scan = null;
            Items.Clear();
            await ReadBackupsAsync();
        }
        catch (OperationCanceledException) { Status = "Cancelled before anything was restored."; }
        finally { End(); }
    }

    public Task RefreshBackupsAsync() => Run("Reading the registry backups…", ReadBackupsAsync);

    private Task PageAsync(int step)
    {
        // The page is clamped at 0. The upper bound relies on NextBackupsCommand's CanExecute.
        if (service is IRegistryBackupPaging paging) paging.BackupPage = Math.Max(0, paging.BackupPage + step);
        return Run("Reading the registry backups…", ReadBackupsAsync);
    }

    private Task CheckRecoveryAsync() => Run("Checking the entries that need attention…", async () =>
    {
        // Only the backups currently listed are checked.
        var ids = Backups.Where(b => b.Backup.State == RegistryBackupState.RecoveryRequired).Select(b => b.Id).ToArray();
        SetReport(await ((IRegistryRecoveryCheck)service).CheckRecoveryAsync(ids, cancellation!.Token));
        await ReadBackupsAsync();
    });

    /// <summary>
    /// This does nothing while busy. "Ready." is set only on success. Other exceptions reach the
    /// calling command's Error handler.
    /// </summary>
    private async Task Run(string message, Func<Task> work)
    {
        if (IsBusy) return;
        Begin(message);
        try { await work(); Status = "Ready."; }
        catch (OperationCanceledException) { Status = "Cancelled."; }
        finally { End(); }
    }

    private async Task ReadAccessAsync()
    {
        access = await service.ReadAccessAsync(cancellation!.Token);
        Raise(nameof(AccessText));
    }

    private async Task ReadBackupsAsync()
    {
        // Access is read lazily when backups are listed before any scan, because backup rows need
        // CanWrite.
        if (access is null) await ReadAccessAsync();
        var read = await service.ReadBackupsAsync(cancellation!.Token);
        Backups.Clear();
        foreach (var backup in read.Entries)
        {
            var item = new RegistryBackupViewModel(backup, access!.CanWrite);
            item.SelectionChanged += RefreshSelection;
            Backups.Add(item);
        }
        // Warnings replace the backup count message.
        BackupNotice = read.Warnings.Count > 0 ? string.Join(" ", read.Warnings) : $"{Backups.Count} registry backups.";
        Raise(nameof(BackupPageNotice));
        RefreshSelection();
    }

    private void SetReport(RegistryOperationReport report)
    {
        Results.Clear();
        foreach (var outcome in report.Outcomes) Results.Add(outcome);
        // Any outcome that is neither Removed nor Restored needs attention. For example, 3 removed
        // and 1 failed gives "3 removed · 0 restored · 1 need attention".
        ResultSummary = $"{report.RemovedCount} removed · {report.RestoredCount} restored · {report.Outcomes.Count(o => o.State is not (RegistryActionState.Removed or RegistryActionState.Restored))} need attention" + (report.Cancelled ? " · cancelled" : "");
        Status = ResultSummary;
    }

    /// <summary>
    /// Categories match by Id. The search is case-insensitive and checks name, path, target and
    /// category.
    /// </summary>
    private bool Matches(RegistryItemViewModel item) =>
        (selectedCategory.Id.Length == 0 || RegistryRules.Category(item.Candidate) == selectedCategory.Id) &&
        (searchText.Length == 0 || new[] { item.Name, item.Path, item.Target, item.Category }.Any(text => text.Contains(searchText, StringComparison.OrdinalIgnoreCase)));

    private void Begin(string message)
    {
        // The previous source is disposed so Cancel reaches only the new operation.
        cancellation?.Dispose();
        cancellation = new CancellationTokenSource();
        IsBusy = true;
        Status = message;
    }

    private void End()
    {
        IsBusy = false;
        // Rows may have been cleared or rebuilt, so the summaries and commands are recomputed.
        RefreshSelection();
    }

    private void RefreshView()
    {
        VisibleItems.Refresh();
        Raise(nameof(SelectionSummary));
    }

    private void RefreshSelection()
    {
        Raise(nameof(SelectionSummary));
        Raise(nameof(RestoreSelectionSummary));
        RefreshCommands();
    }

    private void RefreshCommands()
    {
        foreach (var command in new[] { ScanCommand, RemoveCommand, RestoreCommand, RefreshBackupsCommand, PreviousBackupsCommand, NextBackupsCommand, CheckRecoveryCommand }) command.Refresh();
        // The two command types are refreshed in separate arrays.
        foreach (var command in new[] { RemoveOneCommand, CancelCommand, AllCommand, NoneCommand }) command.Refresh();
    }

    private void Error(Exception error) => Status = "Could not continue: " + error.Message;

    public void Dispose()
    {
        cancellation?.Cancel();
        cancellation?.Dispose();
    }
}
