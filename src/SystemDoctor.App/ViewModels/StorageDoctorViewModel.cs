/*
 * View model that runs a read-only storage scan on a background task and loads its top files, top
 * folders and read issues into collections the view binds to. ScanCommand runs ScanAsync, which
 * clears the lists, creates a cancellation source that CancelCommand and Dispose can trigger, and
 * streams progress into Status. IsBusy gates both commands, so only one scan runs at a time. When
 * the scan returns, its lists are copied in and Summary and Status describe the result. Dispose
 * sets a flag that stops late progress and results from reaching the view.
 */
using System.Collections.ObjectModel;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.StorageDoctor;
using SystemDoctor.Windows.StorageDoctor;

namespace SystemDoctor.App.ViewModels;

public sealed class StorageDoctorViewModel : ObservableObject, IDisposable
{
    private readonly StorageScanner scanner;
    private CancellationTokenSource? cancellation;
    private bool busy;
    private bool disposed;
    /// <summary>
    /// Starts at the root of the drive that holds the system directory, for example "C:\", or an
    /// empty string when no root can be derived.
    /// </summary>
    private string path = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
    private string status = "Choose a folder or drive and scan to see where its bytes go. Nothing is changed.";
    private string summary = "Not scanned.";
    public ObservableCollection<StorageEntry> TopFiles { get; } = [];
    public ObservableCollection<StorageEntry> TopFolders { get; } = [];
    public ObservableCollection<StorageIssue> Issues { get; } = [];
    /// <summary>
    /// Read once at construction, so drives that become ready later are not listed.
    /// </summary>
    public IReadOnlyList<string> Drives { get; } = DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name).ToArray();

    public StorageDoctorViewModel() : this(new StorageScanner(new WindowsStorageAccess())) { }

    public StorageDoctorViewModel(StorageScanner scanner)
    {
        this.scanner = scanner;
        // A failed scan only changes Status; the command is disabled while scanning and after
        // disposal.
        ScanCommand = new AsyncCommand(ScanAsync, e => Status = "Storage scan failed: " + e.Message, () => !IsBusy && !disposed);
        CancelCommand = new RelayCommand(_ => cancellation?.Cancel(), _ => IsBusy);
    }

    public string ScanPath { get => path; set => Set(ref path, value); }
    public string Status { get => status; private set => Set(ref status, value); }
    public string Summary { get => summary; private set => Set(ref summary, value); }
    public bool IsBusy
    {
        get => busy;
        // The commands re-evaluate CanExecute only when the value actually flips.
        private set { if (!Set(ref busy, value)) return; ScanCommand.Refresh(); CancelCommand.Refresh(); }
    }

    public AsyncCommand ScanCommand { get; }

    public RelayCommand CancelCommand { get; }

    private async Task ScanAsync()
    {
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        // Captured once, so editing ScanPath during a scan changes neither the scan nor its
        // messages.
        string root = ScanPath;
        IsBusy = true;
        TopFiles.Clear();
        TopFolders.Clear();
        Issues.Clear();
        Status = "Scanning " + root + "...";
        // Progress posts reports back to the thread that created it, and they can arrive after the
        // scan ends; the check keeps a late report from overwriting the final status.
        var progress = new Progress<StorageProgress>(p => { if (!disposed && IsBusy) Status = $"Scanning · {p.FileCount:N0} files · {p.ObservedBytes:N0} bytes · {p.CurrentPath}"; });
        try
        {
            // Passing the token to Task.Run as well means a cancel before the work starts also
            // ends in OperationCanceledException.
            var result = await Task.Run(() => scanner.Scan(root, progress, token), token);
            // After disposal the results are dropped; the finally block still clears the busy
            // state and the source.
            if (disposed) return;
            foreach (var entry in result.TopFiles) TopFiles.Add(entry);
            foreach (var entry in result.TopFolders) TopFolders.Add(entry);
            foreach (var issue in result.Issues) Issues.Add(issue);
            Summary = $"{result.State} · {result.ObservedBytes:N0} bytes in {result.FileCount:N0} files · {result.KeptCount:N0} entries not counted · {result.IssueCount:N0} could not be read";
            // Any state other than Completed or Partial is reported as cancelled.
            Status = result.State switch
            {
                StorageScanState.Completed => "Scan of " + root + " finished " + DateTime.Now.ToString("g") + "; nothing was changed.",
                StorageScanState.Partial => "Scan of " + root + " finished, but some places could not be read; totals are partial.",
                _ => "Scan cancelled; the totals cover only what was read."
            };
        }
        catch (OperationCanceledException) { if (!disposed) Status = "Scan cancelled."; }
        finally { IsBusy = false; cancellation.Dispose(); cancellation = null; }
    }

    public void Dispose()
    {
        // The flag is set before cancelling so callbacks that are still queued see it; the source
        // itself is disposed by ScanAsync's finally block.
        disposed = true;
        cancellation?.Cancel();
        ScanCommand.Refresh();
    }
}
