/*
 * Backs three screens with bindable state: a performance check, a temporary-file cleanup and a
 * list of selectable history entries. In both runners a busy flag gates the commands, and its
 * setter refreshes them, so a running job blocks a second start and enables cancel. Each run gets
 * a fresh CancellationTokenSource whose token goes to the engine, and Dispose cancels and disposes
 * it. After a run, results replace the contents of the ObservableCollections. History entries
 * report selection changes through a callback and recheck whether they can be selected when
 * UpdateConsent is called.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.PerformanceDoctor;
using SystemDoctor.Core.QuickClean;
using SystemDoctor.Core.Tuneup;
using SystemDoctor.Windows.PerformanceDoctor;

namespace SystemDoctor.App.ViewModels;

public sealed class PerformanceDoctorViewModel : ObservableObject, IDisposable
{
    private CancellationTokenSource? cancellation;
    private bool busy;
    private PerformanceReport? report;
    private string status = "Check now for a focused performance snapshot.";

    public ObservableCollection<PerformanceFinding> Findings { get; } = [];
    public ObservableCollection<PerformanceMetric> Metrics { get; } = [];
    public ObservableCollection<PerformanceProcessRow> Processes { get; } = [];
    public ObservableCollection<string> Warnings { get; } = [];

    public PerformanceDoctorViewModel()
    {
        // Only cancellation is caught inside CheckAsync, so any other exception leaves it, and
        // this handler turns it into a status message.
        CheckCommand = new AsyncCommand(CheckAsync, error => Status = $"Performance Doctor did not finish. {error.Message}", () => !IsBusy);
        CancelCommand = new RelayCommand(_ => cancellation?.Cancel(), _ => IsBusy);
        OpenToolCommand = new RelayCommand(p => OpenTool?.Invoke(p?.ToString() ?? ""), _ => !IsBusy);
    }

    public Action<string>? OpenTool { get; set; }
    /// <summary>
    /// Set returns true only on a real change, so the commands re-evaluate their can-execute state
    /// once per busy transition.
    /// </summary>
    public bool IsBusy { get => busy; private set { if (Set(ref busy, value)) { CheckCommand.Refresh(); CancelCommand.Refresh(); OpenToolCommand.Refresh(); } } }
    public string Status { get => status; private set => Set(ref status, value); }
    public AsyncCommand CheckCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand OpenToolCommand { get; }

    public async Task CheckAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        Status = "Taking six samples to identify spikes.";
        // The guard above means no check is still using the old source when it is replaced here.
        cancellation?.Dispose();
        cancellation = new CancellationTokenSource();
        try
        {
            // Task.Run keeps the sampling work off the calling thread while awaiting its result.
            var next = await Task.Run(() => new WindowsPerformanceDoctor().CheckAsync(null, cancellation.Token));
            ApplyReport(next);
            // For example, a report that is not partial, with 6 samples spanning 30.04 seconds,
            // gives "Check complete with 6 samples over 30.0 seconds."
            Status = $"{(next.Partial ? "Partial check complete" : "Check complete")} with {next.Samples.Count} samples over {(next.FinishedUtc - next.StartedUtc).TotalSeconds:0.0} seconds.";
        }
        catch (OperationCanceledException) { Status = "Performance check stopped."; }
        finally { IsBusy = false; }
    }

    public void ApplyReport(PerformanceReport next)
    {
        // The earlier report is kept so each metric row can show the current value next to the
        // last check's value; on the first check previous is null.
        var previous = report; report = next;
        // A null value shows as a dash, and 12.345 becomes "12.3%".
        string Percent(double? value) => value is null ? "—" : $"{value:0.0}%";
        Metrics.Clear();
        Metrics.Add(new("CPU average", Percent(next.AverageCpu), Percent(previous?.AverageCpu)));
        Metrics.Add(new("Memory average", Percent(next.AverageMemory), Percent(previous?.AverageMemory)));
        Metrics.Add(new("Disk active", Percent(next.AverageDisk), Percent(previous?.AverageDisk)));
        // Unlike the percentage rows, a missing previous free-space value is passed as null rather
        // than a dash.
        Metrics.Add(new("Startup disk free", next.SystemFreeBytes is long a ? ByteSize.Format(a) : "—", previous?.SystemFreeBytes is long p ? ByteSize.Format(p) : null));

        Findings.Clear();
        foreach (var finding in PerformanceAssessment.Assess(next)) Findings.Add(finding);

        Warnings.Clear();
        foreach (var warning in next.Warnings) Warnings.Add(warning);

        Processes.Clear();
        // Process rows from every sample are merged, leaving out readings with no CPU value.
        // Grouping by PID together with start ticks keeps a reused PID from a different process
        // separate. For example, PID 40 seen in three samples at 10, 20 and 30 percent shows
        // "20.0%" with a count of 3, and its largest working set is shown. Only the ten groups
        // with the highest average CPU are kept.
        foreach (var group in next.Samples
            .SelectMany(s => s.Resources.Processes)
            .Where(p => p.CpuPercent is not null)
            .GroupBy(p => (p.Pid, p.StartedUtcTicks))
            .OrderByDescending(g => g.Average(p => p.CpuPercent!.Value))
            .Take(10))
            Processes.Add(new(group.First().Name, group.Key.Pid, $"{group.Average(p => p.CpuPercent!.Value):0.0}%", ByteSize.Format(group.Max(p => p.WorkingSetBytes)), group.Count()));
    }

    /// <summary>
    /// Cancels any check still running before releasing the token source.
    /// </summary>
    public void Dispose()
    {
        cancellation?.Cancel();
        cancellation?.Dispose();
    }
}

public sealed class QuickCleanViewModel : ObservableObject, IDisposable
{
    private readonly QuickCleanEngine engine;
    /// <summary>
    /// Readiness predicate read by both commands' can-execute checks, by RunAsync and by
    /// ReadinessNotice. Refresh must be called when its answer changes.
    /// </summary>
    private readonly Func<bool> ready;
    private CancellationTokenSource? cancellation;
    private bool busy;
    private string title = "Delete temporary files?";
    private string status = "Choose a room. You can undo from Restore Points.";

    public ObservableCollection<QuickCleanStage> Stages { get; } = [];

    public QuickCleanViewModel(QuickCleanEngine engine, Func<bool> ready)
    {
        this.engine = engine;
        this.ready = ready;
        // Both commands run the same method and differ only in scope.
        CleanCommand = new AsyncCommand(() => RunAsync(QuickCleanScope.All), Error, () => !IsBusy && ready());
        RegistryCommand = new AsyncCommand(() => RunAsync(QuickCleanScope.Registry), Error, () => !IsBusy && ready());
        CancelCommand = new RelayCommand(_ => cancellation?.Cancel(), _ => IsBusy);
    }

    public AsyncCommand CleanCommand { get; }
    public AsyncCommand RegistryCommand { get; }
    public RelayCommand CancelCommand { get; }
    public Action<QuickCleanReport>? Completed { get; set; }
    public QuickCleanReport? LastReport { get; private set; }
    public bool HasReport => LastReport is not null;
    /// <summary>
    /// Changing the busy state also updates IsIdle and refreshes every command and the readiness
    /// notice through Refresh.
    /// </summary>
    public bool IsBusy { get => busy; private set { if (Set(ref busy, value)) { Raise(nameof(IsIdle)); Refresh(); } } }
    public bool IsIdle => !IsBusy;
    public string Title { get => title; private set => Set(ref title, value); }
    public string Status { get => status; private set => Set(ref status, value); }
    public string Summary => LastReport is null ? "" : $"{LastReport.Removed} removed · {ByteSize.Format(LastReport.Bytes)} freed";
    public string ReadinessNotice => ready() ? "" : "Run Setup Check first. It looks around and reports what Windows and permissions allow.";

    public async Task RunAsync(QuickCleanScope scope)
    {
        if (IsBusy || !ready()) return;
        cancellation?.Dispose();
        cancellation = new CancellationTokenSource();
        // The previous report is cleared before the run, so Summary is empty until the new report
        // arrives.
        IsBusy = true; LastReport = null; Stages.Clear(); Raise(nameof(Summary));
        Title = "Tidying up"; Status = "Looking for safe places to tidy.";
        try
        {
            // The guard drops progress messages that arrive after the run has ended, so they
            // cannot overwrite the final status.
            var progress = new Progress<string>(message => { if (IsBusy) Status = message; });
            var report = await engine.RunAsync(scope, progress, cancellation.Token);
            LastReport = report;
            foreach (var stage in report.Stages) Stages.Add(stage);
            // Order of precedence: cancelled, then needs attention, then nothing removed, then
            // finished. A report that is not cancelled, needs no attention and has Removed 0 reads
            // "Already tidy".
            Title = report.Cancelled ? "Cleanup stopped" : report.NeedsAttention ? "Some places need a closer look" : report.Removed == 0 ? "Already tidy" : "Cleanup finished";
            Status = report.Cancelled ? "Current work stopped." : report.NeedsAttention ? "Some items stayed where they are." : "Every room is tidy again.";
            Raise("CleanSummary"); Raise(nameof(Summary)); Raise(nameof(HasReport));
            // Called only when the engine returns a report; a thrown exception goes to Error
            // instead.
            Completed?.Invoke(report);
        }
        catch (Exception error) { Error(error); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Public so that callers can re-evaluate the commands and the notice after readiness changes
    /// outside this view model.
    /// </summary>
    public void Refresh()
    {
        CleanCommand.Refresh();
        RegistryCommand.Refresh();
        CancelCommand.Refresh();
        Raise(nameof(ReadinessNotice));
    }

    private void Error(Exception error)
    {
        Title = "Quick Clean stopped"; Status = error.Message;
    }

    public void Dispose()
    {
        cancellation?.Cancel();
        cancellation?.Dispose();
    }
}

public sealed partial class HistoryChoice : ObservableObject
{
    private readonly string notice;
    private readonly bool supported;
    private readonly bool jump;
    private readonly Action changed;
    /// <summary>
    /// Asked on every read of CanSelect and Notice, so a jump entry's availability follows its
    /// current answer.
    /// </summary>
    private readonly Func<bool> allowJump;
    private bool selected;
    private bool expanded;

    public HistoryChoice(string category, string name, string location, string notice, bool supported, bool jump, object original, Action changed, Func<bool> allowJump)
    {
        this.notice = notice; this.supported = supported; this.jump = jump; this.changed = changed; this.allowJump = allowJump;
        Category = category; Name = name; Location = location; Original = original;
    }

    public string Category { get; }
    public string Name { get; }
    public string Location { get; }
    public object Original { get; }
    /// <summary>
    /// A jump entry can be selected only when it is supported and allowJump returns true.
    /// </summary>
    public bool CanSelect => supported && (!jump || allowJump());
    /// <summary>
    /// A blocked jump entry shows this fixed text in place of its own notice.
    /// </summary>
    public string Notice => jump && !allowJump() ? "Every History refund is selected together." : notice;
    /// <summary>
    /// The callback runs only when the value actually changes.
    /// </summary>
    public bool IsSelected { get => selected; set { if (Set(ref selected, value)) changed(); } }
    public bool IsExpanded { get => expanded; set => Set(ref expanded, value); }

    public void UpdateConsent()
    {
        // Deselecting first means the changed callback sees the entry removed before bindings are
        // told that CanSelect and Notice may differ.
        if (!CanSelect) IsSelected = false;
        Raise(nameof(CanSelect)); Raise(nameof(Notice));
    }
}
