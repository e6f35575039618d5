using System.Runtime.InteropServices;

namespace SystemDoctor.Core.StorageDoctor;

/// <summary>
/// Byte inventory with memory-bounded largest candidate sets. Failures are counted
/// and recorded as issues up to a fixed limit.
/// </summary>
public sealed class StorageScanner
{
    /// <summary>
    /// Only the first 200 issues are stored, but IssueCount counts all of them.
    /// </summary>
    private const int IssueLimit = 200;
    /// <summary>
    /// The file and folder lists each keep the 100 largest entries.
    /// </summary>
    private const int EntryLimit = 100;

    private readonly IStorageAccess access;

    public StorageScanner(IStorageAccess access)
    {
        this.access = access;
    }

    public StorageScanResult Scan(string root, IProgress<StorageProgress> progress, CancellationToken token)
    {
        var c = new ScanContext { issues = [], token = token, scanner = this, files = [], progress = progress, folders = [] };
        var state = StorageScanState.Completed;
        // Cancellation counts only when this token asked for it; any other
        // OperationCanceledException propagates.
        try { Walk(root, ref c); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { state = StorageScanState.Cancelled; }
        // Any issue, stored or not, marks a finished scan Partial.
        if (state == StorageScanState.Completed && c.issueCount > 0) state = StorageScanState.Partial;
        return new StorageScanResult(state, c.bytes, c.count, c.kept, c.files, c.folders, c.issues, c.issueCount);
    }

    /// <summary>
    /// Returns the folder's total including its subfolders. The context is a struct passed by ref,
    /// so counters stay shared across the recursion.
    /// </summary>
    private static long Walk(string path, ref ScanContext c)
    {
        c.progress.Report(new StorageProgress(c.count, c.bytes, path));
        long bytes = 0;
        try
        {
            using var pin = c.scanner.access.LockDirectory(path);
            foreach (string entry in c.scanner.access.Enumerate(path))
            {
                c.token.ThrowIfCancellationRequested();
                try
                {
                    FileAttributes attributes = c.scanner.access.Attributes(entry);
                    // Reparse points are counted as kept and never followed, so links cannot loop
                    // or double-count.
                    if ((attributes & FileAttributes.ReparsePoint) != 0) { c.kept += 1; continue; }
                    // Subfolder bytes roll up into this folder. The scan-wide byte total grows
                    // only per file, so nothing is counted twice.
                    if ((attributes & FileAttributes.Directory) != 0) { bytes += Walk(entry, ref c); continue; }
                    long length = c.scanner.access.FileLength(entry);
                    bytes += length;
                    c.bytes += length;
                    c.count += 1;
                    MergeSorted(c.files, new StorageEntry(entry, length));
                }
                catch (Exception e) when (e is not OperationCanceledException) { c.scanner.RecordIssue(entry, e.Message, ref c); }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException) { c.scanner.RecordIssue(path, e.Message, ref c); }
        // A folder that failed to enumerate is still ranked, with the bytes gathered before the
        // failure.
        MergeSorted(c.folders, new StorageEntry(path, bytes));
        return bytes;
    }

    void RecordIssue(string path, string reason, ref ScanContext c)
    {
        // Failed paths also count as kept.
        c.kept += 1;
        c.issueCount += 1;
        if (c.issues.Count >= IssueLimit) return;
        c.issues.Add(new StorageIssue(path, reason));
    }

    /// <summary>
    /// Sorts descending after each add and drops the smallest once the list holds 101 entries.
    /// List.Sort is unstable, so the order of equal sizes is not fixed.
    /// </summary>
    internal static void MergeSorted(List<StorageEntry> list, StorageEntry item)
    {
        list.Add(item);
        list.Sort(static (a, b) => b.Bytes.CompareTo(a.Bytes));
        if (list.Count > EntryLimit) list.RemoveAt(list.Count - 1);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ScanContext
    {
        public long kept;
        public long issueCount;
        public List<StorageIssue> issues;
        public CancellationToken token;
        public StorageScanner scanner;
        public long bytes;
        public long count;
        public List<StorageEntry> files;
        public IProgress<StorageProgress> progress;
        public List<StorageEntry> folders;
    }
}
