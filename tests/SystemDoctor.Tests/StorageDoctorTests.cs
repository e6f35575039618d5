/*
 * Tests the storage scanner over a real temp tree through a fake access layer that can deny chosen
 * folders and cancel on enumeration. The scanner sums file bytes, ranks files and folders, and
 * records unreadable folders as issues, keeping the lists capped while counts stay exact. Symbolic
 * links are not followed, and cancellation shows up in the result state.
 */
using SystemDoctor.Core.StorageDoctor;

namespace SystemDoctor.Tests;

public sealed class StorageDoctorTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("storage-doctor-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Creates a zero-filled file of the given size, making its folders as needed, and returns its
    /// full path.
    /// </summary>
    private string File(string relative, int bytes)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    private sealed class Access(params string[] denied) : IStorageAccess
    {
        public CancellationTokenSource? CancelOnEnumerate;
        /// <summary>
        /// Listed folders throw on lock, as an unreadable folder would.
        /// </summary>
        public IDisposable LockDirectory(string path) => denied.Contains(path) ? throw new UnauthorizedAccessException("denied") : new MemoryStream();
        /// <summary>
        /// When set, the token is cancelled on the first enumeration, before anything is listed.
        /// </summary>
        public IEnumerable<string> Enumerate(string path) { CancelOnEnumerate?.Cancel(); return Directory.EnumerateFileSystemEntries(path); }
        public FileAttributes Attributes(string path) => System.IO.File.GetAttributes(path);
        public long FileLength(string path) => new FileInfo(path).Length;
    }

    private sealed class Sink : IProgress<StorageProgress>
    {
        public readonly List<StorageProgress> Reports = [];
        public void Report(StorageProgress value) => Reports.Add(value);
    }

    [Fact]
    public void ScanCountsBytesRanksFilesAndFoldersAndRecordsUnreadableFolders()
    {
        string big = File("a/big.bin", 300);
        File("a/small.bin", 10);
        string middle = File("b/middle.bin", 200);
        File("top.bin", 5);
        string locked = Path.Combine(root, "locked");
        File("locked/hidden.bin", 1000);
        var sink = new Sink();

        StorageScanResult result = new StorageScanner(new Access(locked)).Scan(root, sink, CancellationToken.None);

        Assert.Equal(StorageScanState.Partial, result.State);
        Assert.True(result.IsPartial);
        // 300 + 10 + 200 + 5 = 515; the 1000 bytes in the locked folder are not counted.
        Assert.Equal(515, result.ObservedBytes);
        Assert.Equal(4, result.FileCount);
        Assert.Equal([big, middle], result.TopFiles.Take(2).Select(f => f.Path));
        // Folder totals include their subfolders, so the root holds 515 and "a" holds 300 + 10 =
        // 310.
        Assert.Equal([(root, 515L), (Path.Combine(root, "a"), 310L), (Path.Combine(root, "b"), 200L)], result.TopFolders.Take(3).Select(f => (f.Path, f.Bytes)));
        Assert.Equal(locked, Assert.Single(result.Issues).Path);
        Assert.Equal(1, result.IssueCount);
        Assert.Equal(1, result.KeptCount);
        Assert.Contains(sink.Reports, r => r.CurrentPath == root);
    }

    [Fact]
    public void EntryAndIssueListsStayBoundedWhileCountsStayExact()
    {
        // File sizes run from 1 to 120 bytes.
        for (int i = 1; i <= 120; i++) File($"f{i}.bin", i);
        var denied = Enumerable.Range(0, 210).Select(i => Directory.CreateDirectory(Path.Combine(root, "d" + i)).FullName).ToArray();

        StorageScanResult result = new StorageScanner(new Access(denied)).Scan(root, new Sink(), CancellationToken.None);

        Assert.Equal(120, result.FileCount);
        Assert.Equal(100, result.TopFiles.Count);
        Assert.Equal(120, result.TopFiles[0].Bytes);
        // Keeping the 100 largest of 120 leaves 120 down to 21.
        Assert.Equal(21, result.TopFiles[^1].Bytes);
        Assert.Equal(100, result.TopFolders.Count);
        Assert.Equal(200, result.Issues.Count);
        // The issue list stops at 200 entries while the count still records all 210 denied
        // folders.
        Assert.Equal(210, result.IssueCount);
    }

    [Fact]
    public void CancellationGivesCancelledAndReparsePointsAreNotFollowed()
    {
        File("real/data.bin", 50);
        // The link points back at the root; following it would loop.
        Directory.CreateSymbolicLink(Path.Combine(root, "loop"), root);

        StorageScanResult linked = new StorageScanner(new Access()).Scan(root, new Sink(), CancellationToken.None);
        Assert.Equal(StorageScanState.Completed, linked.State);
        Assert.Equal(50, linked.ObservedBytes);
        Assert.Equal(1, linked.KeptCount);
        Assert.DoesNotContain(linked.TopFolders, f => f.Path.Contains("loop"));

        using var cancellation = new CancellationTokenSource();
        // The token is cancelled as soon as the scanner first enumerates, so no files are counted.
        StorageScanResult cancelled = new StorageScanner(new Access { CancelOnEnumerate = cancellation }).Scan(root, new Sink(), cancellation.Token);
        Assert.Equal(StorageScanState.Cancelled, cancelled.State);
        Assert.Equal(0, cancelled.FileCount);
    }
}
