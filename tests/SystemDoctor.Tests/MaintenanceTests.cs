/*
 * Runs MaintenanceService end to end over a per-test temp folder: fakes stand in for the file
 * port, the process check, the Explorer controller and the clock, while MaintenanceStorage and
 * MaintenanceHistory write real record files. Each run goes in order: ScanAsync, then Prepare on
 * that scan with the approved category names, then ExecuteAsync with consent and exclusions, and
 * finally ReadHistoryAsync or RecoverShellAsync. The Shell fake's public flags choose how stopping
 * and restarting Explorer behaves, and its counters show which of those calls the service made.
 */
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Maintenance;
using SystemDoctor.Windows.Maintenance;

namespace SystemDoctor.Tests;

public sealed class MaintenanceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder, and
    /// Dispose removes it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("maintenance-").FullName;
    /// <summary>
    /// A settable clock, so a test can push time forward to make an earlier review stale.
    /// </summary>
    readonly Clock clock = new();
    readonly Shell shell = new();
    /// <summary>
    /// Each file Put creates is backdated by 40 days.
    /// </summary>
    static readonly DateTime Old = DateTime.UtcNow.AddDays(-40);

    sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    // The ports that call Windows: files through plain .NET, processes by a fixed set, Explorer as a flag.
    sealed class Files : IMaintenanceFileAccess
    {
        public IEnumerable<string> Enumerate(CleanupRoot root, CancellationToken cancellationToken) =>
            Directory.EnumerateFiles(root.Path, root.Pattern, root.Recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        /// <summary>
        /// The stamp is built from length and last write time, so a file whose content or time
        /// changes after the scan no longer matches the stamp taken at scan time.
        /// </summary>
        public FileStamp Capture(CleanupRoot root, string path)
        {
            var info = new FileInfo(path);
            return new FileStamp(1, (ulong)path.GetHashCode(), info.Length, info.LastWriteTimeUtc, info.LastWriteTimeUtc);
        }
        public FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate) => DeleteUnchanged(root, candidate, () => true);
        /// <summary>
        /// The stamp is checked before the callback, so a changed file is Skipped even when
        /// deletion would still be allowed. The port returns Failed only when the callback
        /// declines.
        /// </summary>
        public FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate, Func<bool> authorizeFinalDeletion)
        {
            if (Capture(root, candidate.Path) != candidate.Stamp) return new(RemovalState.Skipped, "File changed after the scan.");
            if (!authorizeFinalDeletion()) return new(RemovalState.Failed, "Deletion is no longer authorized.");
            File.Delete(candidate.Path);
            return new(RemovalState.Deleted, "Deleted.");
        }
    }

    sealed class Processes : IProcessInspector
    {
        public bool IsAnyRunning(IEnumerable<string> names) => false;
    }

    /// <summary>
    /// One object is both controller and lease, so flags set on the shared field steer every
    /// service the test builds.
    /// </summary>
    sealed class Shell : IShellController, IShellLease
    {
        public bool Running = true, Restarts = true, ComesBack;
        public Exception? StopError;
        public CancellationTokenSource? CancelOnStop;
        public int Stops, Ensures;
        public bool IsShellAbsent => !Running;
        public IShellLease Acquire() => this;
        /// <summary>
        /// It cancels CancelOnStop first, which stands for pressing Cancel while Explorer is
        /// stopping. The token check comes before Stops++, so a cancelled stop is not counted.
        /// After a stop, Running takes the value of ComesBack, and true means Explorer came
        /// straight back.
        /// </summary>
        public Task StopAsync(CancellationToken token)
        {
            CancelOnStop?.Cancel();
            token.ThrowIfCancellationRequested();
            Stops++;
            if (StopError is not null) throw StopError;
            Running = ComesBack;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Restarts decides whether the shell is running after a restart and what the call returns.
        /// </summary>
        public Task<bool> EnsureRunningAsync() { Ensures++; Running = Restarts; return Task.FromResult(Running); }
        public void Dispose() { }
    }

    /// <summary>
    /// Writes 4 bytes, so every removed file adds 4 to the removed byte count.
    /// </summary>
    string Put(string relative)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "data");
        File.SetLastWriteTimeUtc(path, Old);
        return path;
    }

    // The shell cache roots as KnownCleanupLocations.Maintenance(UserCaches) builds them, under the temp folder.
    CleanupRoot[] CacheRoots() =>
    [
        new("Thumbnail-2", "Thumbnail", Path.Combine(dir, "Explorer"), "thumbcache_*.db", 0, true, false, null, true),
        new("IconCache-3", "IconCache", Path.Combine(dir, "Explorer"), "iconcache_*.db", 0, true, false, null, true),
    ];

    /// <summary>
    /// The history reads from the same folder on every call, so a freshly built History sees
    /// records written by earlier runs.
    /// </summary>
    MaintenanceHistory History() => new(new MaintenanceStorage(Path.Combine(dir, "Maintenance", "User"), false), "user");

    /// <summary>
    /// The access callback always grants access, so these services can scan. Only the system-scope
    /// service in the second test is denied.
    /// </summary>
    MaintenanceService Service(MaintenanceHistory? history = null) =>
        new(MaintenanceScope.UserCaches, CacheRoots(), new Files(), new Processes(), history ?? History(), shell,
            () => new MaintenanceAccess(true, true, "Ready to scan."), clock);

    static readonly MaintenanceConsent Consent = new(true, true);
    /// <summary>
    /// The category names that Prepare approves, matching the Category of the two cache roots.
    /// </summary>
    static readonly string[] Caches = ["IconCache", "Thumbnail"];

    [Fact]
    public async Task ScanReviewConsentDeletesTheCachesWithExplorerStoppedAndKeepsTheRun()
    {
        string thumbs = Put("Explorer/thumbcache_256.db"), icons = Put("Explorer/iconcache_32.db"), other = Put("Explorer/notes.txt");
        var service = Service();

        var scan = await service.ScanAsync([]);
        // notes.txt matches neither root pattern, so only the two cache files become candidates.
        // Sorting both sides makes the check independent of enumeration order.
        Assert.Equal(new[] { icons, thumbs }.Order(), scan.Candidates.Select(c => c.Path).Order());
        var review = service.Prepare(scan, Caches);
        var result = await service.ExecuteAsync(review, Consent, []);

        // Two files of 4 bytes each give 2 removed files and 8 removed bytes.
        Assert.Equal((MaintenanceState.Completed, ShellRecoveryState.Running, 2, 8L), (result.Record.State, result.Record.Shell, result.Record.RemovedFiles, result.Record.RemovedBytes));
        Assert.Null(result.PersistenceError);
        Assert.False(File.Exists(thumbs) || File.Exists(icons));
        Assert.True(File.Exists(other));
        // Explorer was stopped once and started once, and it is running at the end.
        Assert.Equal((1, 1, true), (shell.Stops, shell.Ensures, shell.Running));

        var history = await service.ReadHistoryAsync();
        var entry = Assert.Single(history.Entries);
        // The history entry takes the review's Id and the "user" profile that History() passes in.
        Assert.Equal((review.Id, "user", MaintenanceScope.UserCaches, MaintenanceState.Completed, 2, 2), (entry.Id, entry.ProfileId, entry.Scope, entry.State, entry.PlannedFiles, entry.RemovedFiles));
        Assert.NotNull(entry.FinishedUtc);
        Assert.Empty(history.Warnings);
    }

    [Fact]
    public async Task ConsentAStaleOrForeignReviewAndTheRootsOfTheScopeAreRequired()
    {
        var file = Put("Explorer/thumbcache_256.db");
        var service = Service();
        var scan = await service.ScanAsync([]);
        var review = service.Prepare(scan, Caches);

        // Both consent flags are required. Clearing either one is expected to be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExecuteAsync(review, new(false, true), []));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExecuteAsync(review, new(true, false), []));
        var other = Service();
        // A second service rejects a review or scan made by another instance, even with full
        // consent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => other.ExecuteAsync(review, Consent, []));
        Assert.Throws<InvalidOperationException>(() => other.Prepare(scan, Caches));
        // After 21 more minutes, the same review is expected to be refused as stale.
        clock.Now = clock.Now.AddMinutes(21);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExecuteAsync(review, Consent, []));
        Assert.True(File.Exists(file));
        Assert.Equal(0, shell.Stops);
        // None of the refused calls stopped Explorer, deleted the file or wrote a record.
        Assert.Empty((await service.ReadHistoryAsync()).Entries);

        // Each scope takes only its own roots, and the shell caches need the Explorer controller.
        var prefetch = new CleanupRoot("Prefetch-0", "Prefetch", Path.Combine(dir, "Prefetch"), "*.pf", 0, true, false);
        Func<MaintenanceAccess> access = () => new(true, true, "");
        // A root from another scope makes construction fail.
        Assert.Throws<ArgumentException>(() => new MaintenanceService(MaintenanceScope.UserCaches, [.. CacheRoots(), prefetch], new Files(), new Processes(), History(), shell, access));
        Assert.Throws<ArgumentException>(() => new MaintenanceService(MaintenanceScope.Prefetch, CacheRoots(), new Files(), new Processes(), History(), null, access));
        Assert.Throws<ArgumentException>(() => new MaintenanceService(MaintenanceScope.SystemCleanup, CacheRoots(), new Files(), new Processes(), History(), null, access));
        // The cache scope is rejected without a shell controller.
        Assert.Throws<ArgumentException>(() => new MaintenanceService(MaintenanceScope.UserCaches, CacheRoots(), new Files(), new Processes(), History(), null, access));
        // The system scope builds without a shell controller, but the denying access callback
        // makes ScanAsync throw, carrying the access message.
        var system = new MaintenanceService(MaintenanceScope.SystemCleanup, [prefetch], new Files(), new Processes(), History(), null, () => new(false, false, "Administrator required."));
        Assert.Equal("Administrator required.", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => system.ScanAsync([]))).Message);
    }

    [Fact]
    public async Task ExplorerIsStartedAgainAfterAFailureAndAReturningExplorerStopsTheDeletes()
    {
        var file = Put("Explorer/thumbcache_256.db");
        var service = Service();
        // Stopping Explorer fails, so nothing is deleted, yet EnsureRunningAsync is still called
        // once to bring the shell back.
        shell.StopError = new InvalidOperationException("Explorer did not stop.");
        var result = await service.ExecuteAsync(service.Prepare(await service.ScanAsync([]), Caches), Consent, []);
        Assert.Equal((MaintenanceState.NotPerformed, ShellRecoveryState.Running, 1), (result.Record.State, result.Record.Shell, shell.Ensures));
        Assert.Contains("Explorer did not stop.", result.Record.Note);
        Assert.True(File.Exists(file));

        // Explorer comes back during the run: the file stays, and a shell that does not restart needs recovery.
        (shell.StopError, shell.ComesBack, shell.Restarts) = (null, true, false);
        // Explorer stays up after the stop and then fails to restart, so the run needs recovery.
        result = await service.ExecuteAsync(service.Prepare(await service.ScanAsync([]), Caches), Consent, []);
        Assert.Equal((MaintenanceState.RecoveryRequired, ShellRecoveryState.RecoveryRequired), (result.Record.State, result.Record.Shell));
        // The single candidate is reported as Failed, the outcome this port returns when the final
        // authorization is declined.
        Assert.Equal(RemovalState.Failed, Assert.Single(result.Record.Cleanup!.Outcomes).State);
        Assert.True(File.Exists(file));
        shell.Restarts = true;
        Assert.True(await service.RecoverShellAsync());
        // Both runs were recorded, including the one that was NotPerformed.
        Assert.Equal(2, (await service.ReadHistoryAsync()).Entries.Count);
    }

    [Fact]
    public async Task ExclusionsAndCancellationKeepFiles()
    {
        string kept = Put("Explorer/thumbcache_256.db"), removed = Put("Explorer/iconcache_32.db");
        var service = Service();
        // The excluded path is Blocked and the other file is deleted, which makes the run Partial.
        var result = await service.ExecuteAsync(service.Prepare(await service.ScanAsync([]), Caches), Consent, [kept]);
        Assert.Equal(MaintenanceState.Partial, result.Record.State);
        Assert.Equal(RemovalState.Blocked, result.Record.Cleanup!.Outcomes.Single(o => o.Path == kept).State);
        Assert.True(File.Exists(kept) && !File.Exists(removed));

        var scan = await service.ScanAsync([kept]);
        Assert.Empty(scan.Candidates);
        // After the exclusion no candidates are left, and Prepare refuses an empty scan.
        Assert.Throws<InvalidOperationException>(() => service.Prepare(scan, Caches));

        // Cancel pressed while Explorer is stopping.
        using var cancel = shell.CancelOnStop = new CancellationTokenSource();
        // Cancellation fires inside StopAsync, before Running changes, so the shell is still
        // running and no outcome is performed.
        result = await service.ExecuteAsync(service.Prepare(await service.ScanAsync([]), Caches), Consent, [], cancel.Token);
        Assert.Equal((MaintenanceState.Partial, ShellRecoveryState.Running), (result.Record.State, result.Record.Shell));
        Assert.True(result.Record.Cleanup!.Cancelled);
        Assert.All(result.Record.Cleanup.Outcomes, o => Assert.Equal(RemovalState.NotPerformed, o.State));
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public async Task CorruptRecordsAreReportedAndStorageNeverOverwritesWithoutReplace()
    {
        var folder = Path.Combine(dir, "Maintenance", "User");
        var storage = new MaintenanceStorage(folder, false);
        var id = Guid.NewGuid();
        storage.Write(id, "{"u8.ToArray(), false);
        // Writing again to an existing id without replace throws IOException.
        Assert.Throws<IOException>(() => storage.Write(id, "{}"u8.ToArray(), false));
        // This file is not named by a record id. The single expected warning shows it adds none.
        File.WriteAllText(Path.Combine(folder, "stray.json"), "{}");

        var read = await History().ReadAsync(CancellationToken.None);
        Assert.Empty(read.Entries);
        // The malformed record gives a warning prefixed with its id, and no entry.
        Assert.StartsWith($"{id}: ", Assert.Single(read.Warnings));
        Assert.False(read.Truncated);
        // The same folder, with the storage's second argument set, refuses writes.
        Assert.Throws<UnauthorizedAccessException>(() => new MaintenanceStorage(folder, true).Write(Guid.NewGuid(), "{}"u8.ToArray(), false));
        // Listing a folder that does not exist gives an empty list instead of throwing.
        Assert.Empty(new MaintenanceStorage(Path.Combine(dir, "Missing"), true).List(CancellationToken.None).Item1);
    }

    public void Dispose() => Directory.Delete(dir, true);
}
