/*
 * Runs a maintenance cleanup workflow for the UI. A scan produces a CleanupScan, the user picks
 * categories, a review is prepared and handed to ConfirmReview for consent, and the review is then
 * executed. After execution, history from the service and an optional system history source is
 * merged into Records. The scan field is the state shared by scanning, selection and review, and
 * it is cleared at the start of each scan and after each execution. IsBusy is set around each
 * async operation and feeds every command's can-execute check.
 */
using System.Collections.ObjectModel;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Maintenance;

namespace SystemDoctor.App.ViewModels;

/// <summary>
/// Drives the Maintenance page.
/// </summary>
public sealed class MaintenanceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Nullable even though the constructor parameter is not. RequireReady throws when it is null,
    /// so the null-forgiving uses in scan and review depend on that check running first.
    /// </summary>
    private readonly IMaintenance? service;
    private readonly Func<bool> ready;
    private readonly Func<IReadOnlyList<string>> exclusions;
    private readonly Func<CancellationToken, Task<MaintenanceHistoryRead>>? systemHistory;
    /// <summary>
    /// Replaced at the start of each scan or review. CancelCommand cancels whichever source is
    /// current, and Dispose cancels and disposes the last one.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private CleanupScan? scan;
    /// <summary>
    /// Starts out allowing neither scan nor execute until RefreshReadiness, called at the end of
    /// the constructor, fetches the service's real access.
    /// </summary>
    private MaintenanceAccess access = new(false, false, MaintenanceText.Describe(MaintenanceAccessReason.ReadyToScan));
    private bool busy;
    private bool icons;
    private bool thumbnails;
    private bool systemTemp;
    private bool systemDumps;
    private bool systemPrefetch;
    private string status = MaintenanceText.Title;
    private string scanNote = MaintenanceText.ScanPrompt;
    private string historyNote = MaintenanceText.HistoryPrompt;
    private string systemExclusionsText = "";

    public MaintenanceViewModel(IMaintenance service, Func<bool>? ready = null, Func<IReadOnlyList<string>>? exclusions = null, Func<bool>? openAdmin = null, Func<CancellationToken, Task<MaintenanceHistoryRead>>? systemHistory = null)
    {
        this.service = service;
        this.ready = ready ?? (() => true);
        this.exclusions = exclusions ?? (() => Array.Empty<string>());
        this.systemHistory = systemHistory;
        // Can-execute checks are re-evaluated only when a command's Refresh is called. That is why
        // changes to busy state, readiness and selection call RefreshCommands or
        // ReviewCommand.Refresh.
        ScanCommand = new(ScanAsync, Error, () => !IsBusy && this.ready() && access.CanScan);
        // Needs at least one eligible candidate, so the command stays disabled with no scan, a
        // cancelled scan, or no category selected.
        ReviewCommand = new(ReviewAsync, Error, () => !IsBusy && this.ready() && access.CanExecute && EligibleCount > 0);
        CancelCommand = new(_ => cancellation?.Cancel(), _ => IsBusy);
        RecoverCommand = new(RecoverAsync, Error, () => !IsBusy && service is not null && !IsSystemWindow);
        OpenAdminCommand = new(_ =>
        {
            // The command is enabled only when openAdmin is non-null, which is what the
            // null-forgiving call relies on.
            try { Status = openAdmin!.Invoke() ? MaintenanceText.AdminStarting : MaintenanceText.AdminCancelled; }
            catch (Exception e) { Error(e); }
        }, _ => !IsBusy && openAdmin is not null);
        OpenWindowCommand = new(_ => OpenWindowRequested?.Invoke(), _ => !IsBusy && service is not null);
        RefreshHistoryCommand = new(RefreshHistoryAsync, Error, () => !IsBusy);
        RefreshReadiness();
    }

    /// <summary>
    /// Both Prefetch and SystemCleanup scopes count as system windows, but only SystemCleanup is
    /// the expanded one. A null service counts as a cache window.
    /// </summary>
    public bool IsSystemWindow => service?.Scope is MaintenanceScope.Prefetch or MaintenanceScope.SystemCleanup;
    public bool IsExpandedSystemWindow => service?.Scope == MaintenanceScope.SystemCleanup;
    public bool IsCacheWindow => !IsSystemWindow;
    public string Title => IsExpandedSystemWindow ? MaintenanceText.ExpandedTitle : IsSystemWindow ? MaintenanceText.SystemTitle : MaintenanceText.Title;
    public string Warning => IsExpandedSystemWindow ? MaintenanceText.ExpandedBoundary : IsSystemWindow ? MaintenanceText.SystemBoundary : MaintenanceText.UserBoundary;
    /// <summary>
    /// Set returns false for an unchanged value, so IsIdle and the commands are refreshed only on a
    /// real transition.
    /// </summary>
    public bool IsBusy { get => busy; private set { if (!Set(ref busy, value)) return; Raise(nameof(IsIdle)); RefreshCommands(); } }
    public bool IsIdle => !IsBusy;
    public bool IconsSelected { get => icons; set { if (!Set(ref icons, value)) return; Raise(nameof(SelectionSummary)); Raise(nameof(EligibleCount)); ReviewCommand.Refresh(); } }
    public bool ThumbnailsSelected { get => thumbnails; set { if (!Set(ref thumbnails, value)) return; Raise(nameof(SelectionSummary)); Raise(nameof(EligibleCount)); ReviewCommand.Refresh(); } }
    public bool SystemTempSelected { get => systemTemp; set { if (!Set(ref systemTemp, value)) return; RaiseSelection(); } }
    public bool SystemDumpsSelected { get => systemDumps; set { if (!Set(ref systemDumps, value)) return; RaiseSelection(); } }
    public bool SystemPrefetchSelected { get => systemPrefetch; set { if (!Set(ref systemPrefetch, value)) return; RaiseSelection(); } }
    public string AccessNotice => ready() ? access.Message : MaintenanceText.NotReady;
    public string Status { get => status; private set => Set(ref status, value); }
    public string ScanNote { get => scanNote; private set => Set(ref scanNote, value); }
    public string HistoryNote { get => historyNote; private set => Set(ref historyNote, value); }
    public string SystemExclusionsText { get => systemExclusionsText; set => Set(ref systemExclusionsText, value); }
    public ObservableCollection<string> Locations { get; } = new();
    public ObservableCollection<MaintenanceRecord> Records { get; } = new();
    public MaintenanceResult? LastResult { get; private set; }
    public bool HasResult => LastResult is not null;
    public bool HistoryReadHasWarnings { get; private set; }
    /// <summary>
    /// Empty when there is no result or the record ran no user cleanup.
    /// </summary>
    public IReadOnlyList<CleanupOutcome> LastOutcomes => LastResult?.Record.Cleanup?.Outcomes ?? Array.Empty<CleanupOutcome>();
    /// <summary>
    /// For example, 12 removed files with 3 outcomes not Deleted reads "12 · size · 3 not
    /// confirmed", followed by state, shell, note and any persistence error.
    /// </summary>
    public string ResultSummary => LastResult is { } r
        ? $"{(r.Record.Cleanup is null ? "No selected-user cleanup was run." : $"{r.Record.RemovedFiles:N0} · {ByteSize.Format(r.Record.RemovedBytes)} · {r.Record.Cleanup.Outcomes.Count(o => o.State != RemovalState.Deleted):N0} not confirmed")} State: {r.Record.State}. Shell: {r.Record.Shell}. {r.Record.Note}{(r.PersistenceError is null ? "" : " " + r.PersistenceError)}"
        : "No cleanup has run in this session.";
    /// <summary>
    /// Eligible is recomputed on every read, and SelectionSummary enumerates it twice more.
    /// </summary>
    public int EligibleCount => Eligible().Count();
    public string SelectionSummary => $"{EligibleCount:N0} candidates · {ByteSize.Format(Eligible().Sum(c => c.Stamp.Length))}";

    /// <summary>
    /// Candidates eligible for deletion: those under estimated, deletable roots whose
    /// category is currently selected.
    /// </summary>
    private IEnumerable<CleanupCandidate> Eligible()
    {
        // A cancelled scan yields no eligible candidates, so it stays a read-only preview.
        if (scan is null || scan.State is ScanState.Unavailable or ScanState.Cancelled) return Array.Empty<CleanupCandidate>();
        // Only roots that completed and allow deletion contribute. Ordinal matching means root IDs
        // must match exactly, including case.
        var roots = scan.Roots.Where(r => r.State == RootState.Completed && r.Root.CanDelete).Select(r => r.Root.Id).ToHashSet(StringComparer.Ordinal);
        var selected = SelectedCategories();
        return scan.Candidates.Where(c => roots.Contains(c.RootId) && selected.Contains(c.CategoryId));
    }

    private string[] SelectedCategories()
    {
        // Each unselected category becomes an empty string and is filtered out. With Temp and
        // Prefetch chosen, the result is two IDs.
        if (IsExpandedSystemWindow)
            return new[] { SystemTempSelected ? MaintenanceCategories.SystemTemp : "",
                SystemDumpsSelected ? MaintenanceCategories.SystemCrashDumps : "",
                SystemPrefetchSelected ? MaintenanceCategories.SystemPrefetch : "" }
                .Where(x => x.Length > 0).ToArray();
        // A Prefetch-scope window has no checkboxes, so its single category is always selected.
        if (IsSystemWindow) return new[] { MaintenanceCategories.SystemPrefetch };
        return new[] { IconsSelected ? MaintenanceCategories.Icons : "", ThumbnailsSelected ? MaintenanceCategories.Thumbnails : "" }.Where(x => x.Length > 0).ToArray();
    }

    public Func<MaintenanceReview, Task<MaintenanceConsent?>>? ConfirmReview { get; set; }
    public Action? OpenWindowRequested { get; set; }
    public AsyncCommand ScanCommand { get; }
    public AsyncCommand ReviewCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand OpenAdminCommand { get; }
    public RelayCommand OpenWindowCommand { get; }
    public AsyncCommand RecoverCommand { get; }
    public AsyncCommand RefreshHistoryCommand { get; }

    public async Task ScanAsync()
    {
        // A call that arrives while another operation runs is ignored, not queued.
        if (IsBusy) return;
        // Throws before any state changes; the command's Error handler turns the exception into a
        // status message.
        RequireReady();
        cancellation?.Dispose();
        cancellation = new();
        IsBusy = true;
        // Clearing scan before the await leaves eligibility empty during the scan, and also
        // afterwards if the scan throws.
        scan = null;
        Locations.Clear();
        Status = MaintenanceText.Scanning;
        try
        {
            scan = await service!.ScanAsync(CurrentExclusions(), cancellation.Token);
            foreach (var r in scan.Roots) Locations.Add($"{r.Root.Path}\n{r.Root.Pattern}\n{r.State}\n{r.Message}");
            ScanNote = $"Protection is {scan.State.ToString().ToLowerInvariant()}. Found {scan.Candidates.Count:N0} matching safe candidates.";
            // A cancelled scan still lists its roots and candidate count, but Eligible excludes
            // every candidate.
            Status = scan.State == ScanState.Cancelled ? MaintenanceText.ReadOnlyPreview : MaintenanceText.ReviewWhenReady;
            RaiseSelection();
        }
        finally { IsBusy = false; }
    }

    public async Task ReviewAsync()
    {
        if (IsBusy) return;
        RequireReady();
        // Returns without setting a status when there is no scan or no confirmation callback.
        if (scan is null || ConfirmReview is null) return;
        cancellation?.Dispose();
        cancellation = new();
        IsBusy = true;
        try
        {
            // The review fixes the categories selected at this moment; checkbox changes made
            // during confirmation do not alter it.
            var review = service!.Prepare(scan, SelectedCategories());
            var consent = await ConfirmReview(review);
            if (consent is null) { Status = MaintenanceText.Cancelled; return; }
            // Cancelling while confirmation is open stops here, before ExecuteAsync is called, so
            // nothing is changed.
            if (cancellation.IsCancellationRequested) { Status = MaintenanceText.CancelBeforeChange; return; }
            Status = IsSystemWindow ? MaintenanceText.RemovingSystemFiles : MaintenanceText.ClosingShell;
            // Exclusions are read again here. Invalid system exclusions throw before any
            // execution.
            LastResult = await service.ExecuteAsync(review, consent, CurrentExclusions(), cancellation.Token);
            Raise(nameof(HasResult));
            Raise(nameof(ResultSummary));
            Raise(nameof(LastOutcomes));
            Raise(nameof(LastResult));
            // The executed scan is dropped so the same candidates cannot be reviewed twice.
            scan = null;
            RaiseSelection();
            Status = ResultSummary;
            // A history failure after execution only appends a warning; it does not report the
            // cleanup as unfinished.
            try { await RefreshHistoryAsync(); }
            catch (Exception e) { Status = ResultSummary + MaintenanceText.HistoryWarning + e.Message; }
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Has no busy check of its own. ReviewAsync calls it directly while still busy.
    /// </summary>
    public async Task RefreshHistoryAsync()
    {
        // Gather both lists before replacing Records.
        var entries = new List<MaintenanceRecord>();
        var warnings = new List<string>();
        if (service is not null)
        {
            // A failure here propagates to the caller, whereas failures from the system history
            // source below become warnings.
            var read = await service.ReadHistoryAsync();
            entries.AddRange(read.Entries);
            warnings.AddRange(read.Warnings);
            if (read.Truncated) warnings.Add(MaintenanceText.HistoryFileTruncated);
        }
        if (systemHistory is not null)
        {
            try
            {
                var read = await systemHistory(CancellationToken.None);
                entries.AddRange(read.Entries);
                warnings.AddRange(read.Warnings);
                if (read.Truncated) warnings.Add(MaintenanceText.HistoryFileTruncated);
            }
            catch (Exception error) { warnings.Add(MaintenanceText.SystemHistoryUnavailable + error.Message); }
        }
        // Records is replaced only after both reads succeed, so a thrown service read leaves the
        // previous list intact.
        Records.Clear();
        // Entries from both sources are merged, newest first by start time.
        foreach (var r in entries.OrderByDescending(x => x.StartedUtc)) Records.Add(r);
        HistoryReadHasWarnings = warnings.Count > 0;
        // Any warning replaces the normal note. Without warnings, an empty list and a populated
        // list get different notes.
        HistoryNote = warnings.Count > 0 ? string.Join(" ", warnings) : Records.Count == 0 ? MaintenanceText.HistoryEmpty : MaintenanceText.HistoryShowing;
    }

    private async Task RecoverAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        // RecoverCommand is disabled for system windows and when the service is null.
        try { Status = await service!.RecoverShellAsync() ? MaintenanceText.RecoveryStarted : MaintenanceText.RecoveryUnconfirmed; }
        finally { IsBusy = false; }
    }

    private void RequireReady() { if (!ready()) throw new InvalidOperationException(AccessNotice); if (service is null) throw new InvalidOperationException(MaintenanceText.OneWindowOnly); RefreshReadiness(); }
    private string[] CurrentExclusions()
    {
        // Cache windows use the supplied provider. System windows parse the editable text, one
        // path per line, with blank lines dropped.
        if (!IsSystemWindow) return exclusions().ToArray();
        var parsed = SystemExclusionsText
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // More than 200 entries, or any path that is not fully qualified, such as "Temp\logs",
        // rejects the whole list and stops the operation.
        if (parsed.Length > 200 || parsed.Any(p => !System.IO.Path.IsPathFullyQualified(p)))
            throw new InvalidOperationException(MaintenanceText.InvalidExclusions);
        return parsed;
    }

    private void RaiseSelection()
    {
        Raise(nameof(SelectionSummary));
        Raise(nameof(EligibleCount));
        ReviewCommand.Refresh();
    }

    /// <summary>
    /// Public so the host can re-check access after ready() changes. The access result drives the
    /// Scan and Review checks.
    /// </summary>
    public void RefreshReadiness()
    {
        if (service is not null) access = service.CheckAccess();
        Raise(nameof(AccessNotice));
        RefreshCommands();
    }

    private void RefreshCommands() { ScanCommand.Refresh(); ReviewCommand.Refresh(); CancelCommand.Refresh(); RecoverCommand.Refresh(); OpenAdminCommand.Refresh(); OpenWindowCommand.Refresh(); RefreshHistoryCommand.Refresh(); }
    /// <summary>
    /// Acts as the failure handler for every async command.
    /// </summary>
    public void Error(Exception e) => Status = MaintenanceText.NotFinished + e.Message;
    /// <summary>
    /// Cancels any scan or execution still in flight before disposing the source.
    /// </summary>
    public void Dispose() { cancellation?.Cancel(); cancellation?.Dispose(); }
}
