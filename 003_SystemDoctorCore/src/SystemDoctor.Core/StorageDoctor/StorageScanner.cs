using System.Runtime.InteropServices;

namespace SystemDoctor.Core.StorageDoctor;

/// <summary>
/// Byte inventory with memory-bounded largest candidate sets. Failures are counted
/// and recorded as issues up to a fixed limit.
/// </summary>
public sealed class StorageScanner
{
    private const int IssueLimit = 200;
    private const int EntryLimit = 100;

    private readonly IStorageAccess access;

    public StorageScanner(IStorageAccess access)
    {
        this.access = access;
    }

    void assume(string path, string reason, ref ScanContext c)
    {
        c.kept += 1;
        c.issueCount += 1;
        if (c.issues.Count >= IssueLimit) return;
        c.issues.Add(new StorageIssue(path, reason));
    }

    internal static void mergeSorted(List<StorageEntry> list, StorageEntry item)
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
