/*
 * View model for a health and software-update screen: one command reads health observations on a
 * worker thread, another runs an update search, and a third cancels whichever is running. Both
 * operations share one cancellation source and the busy flag, which drive the commands' enabled
 * states. Results are copied into observable collections and status text. After disposal, late
 * results and cancellations are dropped rather than shown.
 */
using System.Collections.ObjectModel;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Windows.StorageDoctor;

namespace SystemDoctor.App.ViewModels;

public sealed class HealthDoctorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Created at the start of each operation and disposed and cleared in its finally block. The
    /// enable checks on the commands require IsBusy to be false, so normally only one source exists
    /// at a time.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private bool busy;
    private bool disposed;
    private string status = "Read Security Center health evidence.";
    private string updateSearchSummary = "Not searched.";
    public ObservableCollection<HealthObservation> Observations { get; } = [];
    public ObservableCollection<SoftwareUpdateItem> AvailableUpdates { get; } = [];

    public HealthDoctorViewModel()
    {
        // Exceptions other than cancellation are turned into status text by the error callback.
        // The enable check also blocks starting work once the view model is disposed.
        RefreshCommand = new AsyncCommand(RefreshAsync, e => Status = "Health observation failed: " + e.Message, () => !IsBusy && !disposed);
        SearchUpdatesCommand = new AsyncCommand(SearchUpdatesAsync, e => Status = "Software Update search failed: " + e.Message, () => !IsBusy && !disposed);
        CancelCommand = new RelayCommand(_ => cancellation?.Cancel(), _ => IsBusy);
    }

    public string UpdateSearchSummary { get => updateSearchSummary; private set => Set(ref updateSearchSummary, value); }

    public string Status { get => status; private set => Set(ref status, value); }
    public bool IsBusy
    {
        get => busy;
        // Set returns false when the value is unchanged, so the three commands re-query their
        // enabled state only when busy actually flips.
        private set { if (!Set(ref busy, value)) return; RefreshCommand.Refresh(); SearchUpdatesCommand.Refresh(); CancelCommand.Refresh(); }
    }

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand SearchUpdatesCommand { get; }

    public RelayCommand CancelCommand { get; }

    private async Task RefreshAsync()
    {
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        IsBusy = true;
        Status = "Observing Windows Security Center and Microsoft Defender status...";
        try
        {
            var observations = await Task.Run(() => new WindowsHealthReader().Read(token), token);
            // Disposal may land while the read is in flight; returning here skips the UI update,
            // and the finally block still clears the busy flag and the source.
            if (disposed) return;
            Observations.Clear();
            foreach (var observation in observations) Observations.Add(observation);
            Status = "Health evidence checked " + DateTime.Now.ToString("g") + "; no setting was changed.";
        }
        catch (OperationCanceledException) { if (!disposed) Status = "Health observation cancelled."; }
        finally { IsBusy = false; cancellation.Dispose(); cancellation = null; }
    }

    private async Task SearchUpdatesAsync()
    {
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        IsBusy = true;
        // Clearing before the search means a failed or cancelled search leaves the list empty
        // rather than showing stale results.
        AvailableUpdates.Clear();
        UpdateSearchSummary = "Searching...";
        Status = "Searching for available Windows software updates...";
        try
        {
            var report = await new WindowsSoftwareUpdateSearch().SearchAsync(token);
            if (disposed) return;
            foreach (var update in report.Updates) AvailableUpdates.Add(update);
            UpdateSearchSummary = $"{report.State} · checked {report.CheckedAtUtc.ToLocalTime():g} · {report.ObservedCount:N0} shown" + (report.Truncated ? " (limited display)" : "") + report.Detail;
            Status = report.State == "Cancelled" ? "Software update search was cancelled; no update was installed." : "Software update search finished: " + report.State + " — no update was installed.";
        }
        catch (OperationCanceledException) { if (!disposed) { UpdateSearchSummary = "Software update search cancelled. No update was installed."; Status = UpdateSearchSummary; } }
        finally { IsBusy = false; cancellation.Dispose(); cancellation = null; }
    }

    public void Dispose()
    {
        // The flag is set before cancelling so that the cancellation handlers and the post-await
        // checks see it and skip their status updates.
        disposed = true;
        cancellation?.Cancel();
        RefreshCommand.Refresh();
        SearchUpdatesCommand.Refresh();
    }
}
