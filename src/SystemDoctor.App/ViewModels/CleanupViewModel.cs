/*
 * Backs a WPF cleanup screen that wraps each cleanup category in a selectable item view model,
 * groups them for display and runs a two-step flow of scanning and then reviewed execution.
 * ScanAsync gets a fresh engine from the factory and stores its scan, and ReviewAsync plans from
 * that scan and the selected category ids, asks ConfirmReview, executes with the same engine and
 * then drops the scan. Both steps share one CancellationTokenSource and the IsBusy flag, which
 * gates most commands. Selection and banner values are computed on each read and pushed to the
 * view by raising change notifications whenever the scan or a selection changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.App.ViewModels;

public sealed class CleanupViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Invoked once per scan; execution later reuses the engine stored from the last scan
        /// rather than calling this again.
        /// </summary>
        private readonly Func<CleanupEngine> engineFactory;
        /// <summary>
        /// Read again at scan time and at execution time, so exclusions changed between the two
        /// steps apply to the deletion.
        /// </summary>
        private readonly Func<IReadOnlyList<string>> exclusions;
        /// <summary>
        /// Falls back to a delegate returning true when the caller passes null.
        /// </summary>
        private readonly Func<bool> configurationReady;
        private CleanupEngine engine;
        /// <summary>
        /// Null until a scan completes and reset to null after execution; HasScan, the banner texts
        /// and TryPlan all test it.
        /// </summary>
        private CleanupScan scan;
        /// <summary>
        /// Replaced before each scan or execution after disposing the previous one; Cancel and
        /// Dispose act on whichever is current.
        /// </summary>
        private CancellationTokenSource cancellation;
        private bool busy;
        private string status = CleanupContent.States[0];
        private CleanupItemViewModel selectedCategory;
        public CleanupViewModel(
            IReadOnlyList<CleanupCategory> categories,
            Func<CleanupEngine> engineFactory,
            Func<IReadOnlyList<string>> exclusions,
            Func<bool> configurationReady = null)
        {
            this.engineFactory = engineFactory;
            this.exclusions = exclusions;
            this.configurationReady = configurationReady ?? (() => true);
            Categories = new ObservableCollection<CleanupItemViewModel>(
                categories.Select(c => new CleanupItemViewModel(c)));
            foreach (var category in Categories)
            {
                // Starts from the standard selection: every selectable category that is not
                // optional, the same rule StandardCommand reapplies.
                category.IsSelected = category.CanSelect && !category.Category.Optional;
                // Any selection change recomputes size, count and eligible files and re-evaluates
                // whether Review can run.
                category.SelectionChanged += (_, _) => UpdateSelection();
            }
            GroupedCategories = CollectionViewSource.GetDefaultView(Categories);
            GroupedCategories.GroupDescriptions.Add(
                new PropertyGroupDescription(nameof(CleanupItemViewModel.Group)));
            // Prefers the category with id "Browser", falls back to the first one, and is null
            // when there are no categories.
            selectedCategory = Categories.FirstOrDefault(c => c.Id == "Browser")
                ?? Categories.FirstOrDefault();
            // configurationReady is evaluated again on each Refresh, so RefreshReadiness must be
            // called after settings change for this to update.
            ScanCommand = new AsyncCommand(ScanAsync, Error, () => !IsBusy && this.configurationReady());
            ReviewCommand = new AsyncCommand(ReviewAsync, Error, () => !IsBusy && HasScan);
            // Enabled only while busy.
            CancelCommand = new RelayCommand(_ => cancellation?.Cancel(), _ => IsBusy);
            StandardCommand = new RelayCommand(
                _ =>
                {
                    foreach (var category in Categories) category.IsSelected =
                        category.CanSelect && !category.Category.Optional;
                }, _ => !IsBusy);
            AllCommand = new RelayCommand(
                _ =>
                {
                    foreach (var category in Categories) category.IsSelected = category.CanSelect;
                }, _ => !IsBusy);
            // Expand and collapse have no enable condition, so they stay usable during a scan.
            ExpandAllCommand = new RelayCommand(
                _ => { foreach (var category in Categories) category.IsExpanded = true; });
            CollapseAllCommand = new RelayCommand(
                _ => { foreach (var category in Categories) category.IsExpanded = false; });
            NoneCommand = new RelayCommand(
                _ =>
                {
                    foreach (var category in Categories) category.IsSelected = false;
                }, _ => !IsBusy);
        }
        public ObservableCollection<CleanupItemViewModel> Categories { get; }
        public ICollectionView GroupedCategories { get; }
        public AsyncCommand ScanCommand { get; }
        public AsyncCommand ReviewCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand StandardCommand { get; }
        public RelayCommand NoneCommand { get; }
        public RelayCommand AllCommand { get; }
        public RelayCommand ExpandAllCommand { get; }
        public RelayCommand CollapseAllCommand { get; }
        /// <summary>
        /// The view supplies this to show the plan; if it is null or returns false, execution does
        /// not start.
        /// </summary>
        public Func<CleanupPlan, Task<bool>> ConfirmReview { get; set; }
        /// <summary>
        /// Runs after a successful execution while still busy; a thrown exception is shown in
        /// Status instead of propagating.
        /// </summary>
        public Func<Task> Completed { get; set; }
        public CleanupItemViewModel SelectedCategory
        {
            get => selectedCategory;
            set => Set(ref selectedCategory, value);
        }
        public bool IsBusy
        {
            get => busy;
            private set
            {
                // When Set reports no change, the command refreshes and the IsIdle notification
                // are skipped.
                if (!Set(ref busy, value)) return;
                ScanCommand.Refresh();
                ReviewCommand.Refresh();
                CancelCommand.Refresh();
                StandardCommand.Refresh();
                AllCommand.Refresh();
                NoneCommand.Refresh();
                Raise(nameof(IsIdle));
            }
        }
        public bool IsIdle => !IsBusy;
        public string Status
        {
            get => status;
            private set => Set(ref status, value);
        }
        public bool HasScan => scan is not null;
        public CleanupReport LastReport { get; private set; }
        public bool HasLastReport => LastReport is not null;
        public bool SettingsUnavailable => !configurationReady();
        public string ReadinessNotice => SettingsUnavailable ? CleanupContent.SettingsNotice : "";
        /// <summary>
        /// "left" counts every outcome whose state is not Deleted, so skipped and failed files are
        /// lumped together; counts use the n0 format.
        /// </summary>
        public string ResultSummary => LastReport is null ? ""
            : $"{LastReport.DeletedCount:n0} files, {ByteSize.Format(LastReport.DeletedBytes)} removed · " +
              $"{LastReport.Outcomes.Count(o => o.State != RemovalState.Deleted):n0} left"
              + (LastReport.Cancelled ? " · cancelled" : "")
              + (LastReport.PersistenceError is null ? ""
                : " · report could not be saved: " + LastReport.PersistenceError);
        /// <summary>
        /// Picks a content state by scan state; every state not matched here, including Cancelled,
        /// falls through to the fixed title.
        /// </summary>
        public string BannerTitle => scan is null
            ? CleanupContent.States[0]
            : scan.State == ScanState.NotScanned ? CleanupContent.States[1]
            : scan.State == ScanState.Partial ? CleanupContent.States[6]
            : "Id√©hely-áttekintés készen";
        /// <summary>
        /// Shows the larger of the root-observed totals and the candidate totals; for example,
        /// roots reporting 500 files with 520 candidates display 520 files, and partial scans get a
        /// prefix.
        /// </summary>
        public string BannerSubtitle => scan is null
            ? CleanupContent.States[9]
            : $"{(scan.State == ScanState.Partial ? CleanupContent.States[3] : "")}{ByteSize.Format(Math.Max(scan.Roots.Sum(r => r.ObservedBytes), scan.Candidates.Sum(c => c.Stamp.Length)))} · {Math.Max(scan.Roots.Sum(r => r.ObservedFiles), scan.Candidates.Count):n0} fájl";
        /// <summary>
        /// Shows a placeholder before any scan, and 0 bytes when planning fails.
        /// </summary>
        public string SelectionSize => scan is null ? CleanupContent.States[5] : ByteSize.Format(TryPlan()?.TotalBytes ?? 0);
        public string SelectionCount => $"{Categories.Count(c => c.IsSelected)} kiválasztva · {EligibleFiles:n0} tételre érvényes";
        /// <summary>
        /// Each read builds a new plan, so SelectionSize and SelectionCount each trigger a separate
        /// planning pass.
        /// </summary>
        public int EligibleFiles => TryPlan()?.Candidates.Count ?? 0;
        /// <summary>
        /// Plans the selected category ids against the current UTC time; returns null with no scan
        /// or when the planner throws InvalidOperationException, while other exceptions propagate.
        /// </summary>
        private CleanupPlan TryPlan()
        {
            if (scan is null) return null;
            try
            {
                return CleanupPlanner.Create(
                    scan,
                    Categories.Where(c => c.IsSelected).Select(c => c.Id),
                    DateTime.UtcNow);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
        public async Task ScanAsync()
        {
            // A second call while busy is ignored rather than queued.
            if (IsBusy) return;
            if (!configurationReady())
                throw new InvalidOperationException(CleanupContent.SettingsNotice);
            cancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            IsBusy = true;
            Status = CleanupContent.States[1];
            try
            {
                engine = engineFactory();
                scan = await engine.ScanAsync(
                    exclusions(),
                    new Progress<ScanProgress>(p =>
                    {
                        // Progress<T> raises this callback on the synchronization context captured
                        // when it was created.
                        Status = $"{p.Message}… {p.FilesInspected:n0} fájl";
                    }),
                    cancellation.Token);
                // Items take their per-category results before the banner and selection
                // notifications are raised below.
                foreach (var category in Categories) category.Apply(scan);
                // Non-cancelled states show the lower-cased enum name with a period, e.g. Partial
                // becomes "partial.".
                Status = scan.State == ScanState.Cancelled
                    ? CleanupContent.States[6]
                    : $"{scan.State.ToString().ToLowerInvariant()}.";
                Raise(nameof(BannerTitle));
                Raise(nameof(BannerSubtitle));
                Raise(nameof(SelectionSize));
                UpdateSelection();
            }
            finally
            {
                // Clears busy even when the scan throws or is cancelled; the exception still
                // reaches the caller.
                IsBusy = false;
            }
        }
        private async Task ReviewAsync()
        {
            if (!configurationReady())
                throw new InvalidOperationException(CleanupContent.SettingsNotice);
            // A planner failure is turned into an exception carrying the validation guidance text.
            var plan = TryPlan()
                ?? throw new InvalidOperationException(CleanupContent.ValidationGuidance);
            // Returns without going busy when nothing qualifies, no confirmation hook is set, or
            // the user declines.
            if (plan.Candidates.Count == 0 || ConfirmReview is null
                || !await ConfirmReview(plan))
            {
                return;
            }
            cancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            IsBusy = true;
            Status = CleanupContent.States[2];
            try
            {
                // Executes with the engine created by the last scan.
                LastReport = await engine.ExecuteAsync(
                    plan,
                    exclusions(),
                    new Progress<ScanProgress>(p => Status = p.Message),
                    cancellation.Token);
                Raise(nameof(LastReport));
                Raise(nameof(HasLastReport));
                Raise(nameof(ResultSummary));
                Status = ResultSummary;
                // Dropping the scan forces a new scan before another review; UpdateSelection then
                // disables Review because HasScan is false.
                scan = null;
                foreach (var category in Categories) category.ResetScan();
                Raise(nameof(BannerTitle));
                Raise(nameof(BannerSubtitle));
                Raise(nameof(SelectionSize));
                UpdateSelection();
                if (Completed is not null)
                {
                    try { await Completed(); }
                    catch (Exception refreshError)
                    {
                        Status = ResultSummary + " · Refresh failed: " + refreshError.Message;
                    }
                }
            }
            finally
            {
                IsBusy = false;
            }
        }
        private void UpdateSelection()
        {
            Raise(nameof(SelectionSize));
            Raise(nameof(SelectionCount));
            Raise(nameof(EligibleFiles));
            ReviewCommand?.Refresh();
        }
        public void RefreshReadiness()
        {
            Raise(nameof(SettingsUnavailable));
            Raise(nameof(ReadinessNotice));
            ScanCommand.Refresh();
            ReviewCommand.Refresh();
        }
        /// <summary>
        /// Error handler passed to both async commands; it rewrites the message through the
        /// guidance text.
        /// </summary>
        public void Error(Exception error) => Status = CleanupContent.Guidance(error.Message);
        public void Dispose()
        {
            // Cancels any running operation before disposing its token source.
            cancellation?.Cancel();
            cancellation?.Dispose();
        }
    }
