/*
 * Runs CleanupEngine end to end over roots in a temp folder: ScanAsync finds candidates,
 * CleanupPlanner.Create turns the scan into a plan, ExecuteAsync deletes files, and LocalDataStore
 * records the run. File access goes through plain .NET, and running processes come from a fixed
 * list. The tests cover age and pattern filters, exclusions added before and after the scan,
 * blocking processes, files changed after the scan, partial and cancelled scans, stale plans and
 * unreadable history records.
 */
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Storage;

namespace SystemDoctor.Tests;

public sealed class CleanupTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("cleanup-").FullName;
    /// <summary>
    /// Forty days back; Put gives every file this write time unless told otherwise.
    /// </summary>
    static readonly DateTime Old = DateTime.UtcNow.AddDays(-40);

    // The ports that call Windows: files through plain .NET, processes by a fixed set.
    sealed class Files : ICleanupFileAccess
    {
        /// <summary>
        /// A root whose path ends in Denied fails like an unreadable folder; the rest enumerate by
        /// pattern, recursing only when the root asks.
        /// </summary>
        public IEnumerable<string> Enumerate(CleanupRoot root, CancellationToken cancellationToken) =>
            root.Path.EndsWith("Denied") ? throw new UnauthorizedAccessException("Access denied.")
                : Directory.EnumerateFiles(root.Path, root.Pattern, root.Recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        public FileStamp Capture(CleanupRoot root, string path)
        {
            var info = new FileInfo(path);
            // The file id is the path hash and both times are the last write time, so a stamp
            // changes only through length or write time.
            return new FileStamp(1, (ulong)path.GetHashCode(), info.Length, info.LastWriteTimeUtc, info.LastWriteTimeUtc);
        }
        public FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate)
        {
            // Deletes only while the current stamp still equals the one taken at scan; otherwise
            // it reports Skipped.
            if (Capture(root, candidate.Path) != candidate.Stamp) return new(RemovalState.Skipped, "File changed after the scan.");
            File.Delete(candidate.Path);
            return new(RemovalState.Deleted, "Deleted.");
        }
    }

    sealed class Processes(params string[] running) : IProcessInspector
    {
        /// <summary>
        /// True when any of the given names is in the fixed running set.
        /// </summary>
        public bool IsAnyRunning(IEnumerable<string> names) => names.Any(running.Contains);
    }

    string Put(string relative, DateTime? written = null)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Every file holds the four bytes of "data".
        File.WriteAllText(path, "data");
        File.SetLastWriteTimeUtc(path, written ?? Old);
        return path;
    }

    // The roots as KnownCleanupLocations.Discover builds them, under the temp folder.
    CleanupRoot[] Roots(string[]? blocking = null) =>
    [
        new("UserTemp-0", "UserTemp", Path.Combine(dir, "Temp"), "*", 0, true, true, blocking, true),
        new("WindowsErrorReporting-1", "WindowsErrorReporting", Path.Combine(dir, "WER", "ReportArchive"), "*.wer", 30, true),
        new("Thumbnail-2", "Thumbnail", Path.Combine(dir, "Explorer"), "thumbcache_*.db", 0, true, false, null, true),
    ];

    static readonly string[] Selected = ["UserTemp", "WindowsErrorReporting", "Thumbnail"];

    [Fact]
    public async Task ScanFindsOldFilesThePlanDeletesThemAndTheHistoryKeepsTheRun()
    {
        string a = Put("Temp/a.tmp"), b = Put("Temp/sub/b.log"), oldReport = Put("WER/ReportArchive/old.wer");
        string newReport = Put("WER/ReportArchive/new.wer", DateTime.UtcNow), other = Put("WER/ReportArchive/notes.txt");
        var store = new LocalDataStore(Path.Combine(dir, "Data"));
        var engine = new CleanupEngine(Roots(), new Files(), new Processes(), store);

        var scan = await engine.ScanAsync([]);
        Assert.Equal(ScanState.Completed, scan.State);
        // Both Temp files are found at any depth; in ReportArchive only old.wer qualifies, since
        // new.wer is written now and notes.txt misses the *.wer pattern.
        Assert.Equal(new[] { a, b, oldReport }.Order(), scan.Candidates.Select(c => c.Path).Order());
        // There is no Explorer folder, so that root is NotFound instead of failing the scan.
        Assert.Equal(RootState.NotFound, scan.Roots.Single(r => r.Root.CategoryId == "Thumbnail").State);
        // old.wer and new.wer both match the pattern and count as observed, though only old.wer
        // becomes a candidate.
        Assert.Equal(2, scan.Roots.Single(r => r.Root.CategoryId == "WindowsErrorReporting").ObservedFiles);

        var plan = CleanupPlanner.Create(scan, Selected, DateTime.UtcNow);
        Assert.False(plan.IsPartial);
        var report = await engine.ExecuteAsync(plan, []);
        Assert.Equal(3, report.DeletedCount);
        Assert.False(File.Exists(a) || File.Exists(b) || File.Exists(oldReport));
        Assert.True(File.Exists(newReport) && File.Exists(other));

        var history = await store.ReadHistoryAsync();
        var entry = Assert.Single(history.Entries);
        // Three files of 4 bytes each give 12 deleted bytes.
        Assert.Equal((plan.Id, "Completed", 3, 3, 12L), (entry.Id, entry.State, entry.PlannedFiles, entry.DeletedFiles, entry.DeletedBytes));
        Assert.Empty(history.Warnings);
    }

    [Fact]
    public async Task ExclusionsRunningProcessesAndChangedFilesKeepFiles()
    {
        string excludedAtScan = Put("Temp/keep/a.tmp"), excludedLater = Put("Temp/b.tmp"), changed = Put("Temp/c.tmp"), report = Put("WER/ReportArchive/old.wer");
        var engine = new CleanupEngine(Roots(blocking: ["browser"]), new Files(), new Processes("browser"), new LocalDataStore(Path.Combine(dir, "Data")));

        // The keep folder is excluded at scan time, so its file never becomes a candidate.
        var scan = await engine.ScanAsync([Path.Combine(dir, "Temp", "keep")]);
        Assert.DoesNotContain(scan.Candidates, c => c.Path == excludedAtScan);
        // The file grows from 4 to 8 bytes while its write time is reset, so length is the only
        // thing that changes.
        File.AppendAllText(changed, "more");
        File.SetLastWriteTimeUtc(changed, Old);
        var result = await engine.ExecuteAsync(CleanupPlanner.Create(scan, Selected, DateTime.UtcNow), [excludedLater]);

        // The running process blocks the whole Temp root; the exclusion added after the scan still counts.
        Assert.All(result.Outcomes.Where(o => o.CategoryId == "UserTemp"), o => Assert.Equal(RemovalState.Blocked, o.State));
        Assert.True(File.Exists(excludedAtScan) && File.Exists(excludedLater) && File.Exists(changed));
        // The blocking process applies only to the Temp root; the error report is still deleted.
        Assert.Equal(RemovalState.Deleted, result.Outcomes.Single(o => o.Path == report).State);

        var again = new CleanupEngine(Roots(), new Files(), new Processes(), new LocalDataStore(Path.Combine(dir, "Data")));
        var fresh = await again.ScanAsync([]);
        // The fresh scan saw 8 bytes; appending makes 12, so the stamps differ and the file is
        // Skipped with 0 bytes counted.
        File.AppendAllText(changed, "more");
        File.SetLastWriteTimeUtc(changed, Old);
        var kept = await again.ExecuteAsync(CleanupPlanner.Create(fresh, Selected, DateTime.UtcNow), []);
        Assert.Equal((RemovalState.Skipped, 0L), kept.Outcomes.Where(o => o.Path == changed).Select(o => (o.State, o.Bytes)).Single());
        Assert.True(File.Exists(changed));

        var root = Path.Combine(dir, "Temp");
        // A root is not within itself, a sibling sharing its prefix (Temp2) is not within Temp,
        // and relative paths do not match.
        Assert.False(CleanupPolicy.IsWithin(root, root));
        Assert.False(CleanupPolicy.IsWithin(root + "2" + Path.DirectorySeparatorChar + "x", root));
        Assert.False(CleanupPolicy.IsWithin("Temp/x", "Temp"));
        // An exact file path excludes that file; a relative folder name excludes nothing.
        Assert.True(CleanupPolicy.IsExcluded(changed, [changed]));
        Assert.False(CleanupPolicy.IsExcluded(changed, ["Temp"]));
    }

    [Fact]
    public async Task IncompleteScansGivePartialPlansAndCancelledScansNone()
    {
        Put("Temp/a.tmp");
        Directory.CreateDirectory(Path.Combine(dir, "Denied"));
        var roots = Roots().Append(new CleanupRoot("WindowsTemp-3", "WindowsTemp", Path.Combine(dir, "Denied"))).ToArray();
        var engine = new CleanupEngine(roots, new Files(), new Processes(), new LocalDataStore(Path.Combine(dir, "Data")));

        var scan = await engine.ScanAsync([]);
        // The Denied root is Blocked, which makes the scan Partial and any plan built from it
        // partial too.
        Assert.Equal(ScanState.Partial, scan.State);
        Assert.Equal(RootState.Blocked, scan.Roots.Single(r => r.Root.Id == "WindowsTemp-3").State);
        Assert.True(CleanupPlanner.Create(scan, Selected, DateTime.UtcNow).IsPartial);

        var cancelled = await engine.ScanAsync([], cancellationToken: new CancellationToken(true));
        Assert.Equal(ScanState.Cancelled, cancelled.State);
        // A cancelled scan cannot be planned, and neither can a scan planned 21 minutes after its
        // run.
        Assert.Throws<InvalidOperationException>(() => CleanupPlanner.Create(cancelled, Selected, DateTime.UtcNow));
        Assert.Throws<InvalidOperationException>(() => CleanupPlanner.Create(scan, Selected, DateTime.UtcNow.AddMinutes(21)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            engine.ExecuteAsync(CleanupPlanner.Create(scan, Selected, DateTime.UtcNow), [], cancellationToken: new CancellationToken(true)));
    }

    [Fact]
    public async Task CorruptHistoryRecordsAreReportedNotTrusted()
    {
        var store = new LocalDataStore(dir);
        var id = Guid.NewGuid();
        // Plain text sits where this id's JSON history record is expected.
        Put($"history/{id:N}.json");
        var report = new CleanupReport(id, DateTime.UtcNow, DateTime.UtcNow, [], false);

        // Completing a report whose record file is unreadable throws instead of overwriting it;
        // reading the history skips that file and returns a warning starting with its name.
        await Assert.ThrowsAsync<IOException>(() => store.CompleteAsync(report, CancellationToken.None));
        var read = await store.ReadHistoryAsync();
        Assert.Empty(read.Entries);
        Assert.StartsWith($"{id:N}.json: ", Assert.Single(read.Warnings));
    }

    public void Dispose() => Directory.Delete(dir, true);
}
