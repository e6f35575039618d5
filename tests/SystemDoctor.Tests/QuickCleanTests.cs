/*
 * Runs QuickCleanEngine with real file cleanup in a temp folder and fake registry and shortcut
 * services. The stages run in order: registry, then shortcuts, then file cleanup. Each fake counts
 * its scans, so a test can tell which later stages never started after a scope choice, a readiness
 * refusal, cancellation, a failure or an uncertain removal. The engine gets a CleanupEngine
 * factory over two roots, and only the temp root is expected to be cleaned.
 */
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.QuickClean;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Shortcuts;
using SystemDoctor.Core.Storage;

namespace SystemDoctor.Tests;

public sealed class QuickCleanTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("quickclean-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    // The file port through plain .NET, as in CleanupTests.
    sealed class Files : ICleanupFileAccess
    {
        /// <summary>
        /// Always enumerates recursively, whatever the root's Recurse setting says.
        /// </summary>
        public IEnumerable<string> Enumerate(CleanupRoot root, CancellationToken cancellationToken) =>
            Directory.EnumerateFiles(root.Path, root.Pattern, SearchOption.AllDirectories);
        public FileStamp Capture(CleanupRoot root, string path) => new(1, (ulong)path.GetHashCode(), new FileInfo(path).Length, new FileInfo(path).LastWriteTimeUtc, new FileInfo(path).LastWriteTimeUtc);
        /// <summary>
        /// Deletes without comparing stamps and reports every file as Deleted.
        /// </summary>
        public FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate) { File.Delete(candidate.Path); return new(RemovalState.Deleted, "Deleted."); }
    }

    sealed class NoProcesses : IProcessInspector { public bool IsAnyRunning(IEnumerable<string> names) => false; }

    // The registry and shortcut services call Windows: one stale candidate each, removed as told.
    sealed class Registry : IRegistryMaintenance
    {
        /// <summary>
        /// Fail makes RemoveAsync throw. Unknown marks each outcome's last flag, which the engine
        /// treats as a removal whose completion is unknown. OnScan runs inside ScanAsync, and Scans
        /// counts the calls.
        /// </summary>
        public Exception? Fail; public bool Unknown; public Action? OnScan; public int Scans;
        public Task<RegistryAccess> ReadAccessAsync(CancellationToken token = default) => Task.FromResult(new RegistryAccess(true, ""));
        public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default)
        {
            // OnScan runs before the token check, so a callback that cancels makes this same scan
            // throw.
            Scans++; OnScan?.Invoke(); token.ThrowIfCancellationRequested();
            var address = new RegistryAddress(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, RegistryPolicy.RunKey, "Gone");
            // The value data is UTF-16 text with a terminating null character.
            var value = new RegistryValueSnapshot(address, "native", RegistryValueKind.String, System.Text.Encoding.Unicode.GetBytes(@"C:\Gone\gone.exe" + "\0"));
            return Task.FromResult(new RegistryScan(DateTime.UtcNow, [new RegistryCandidate(value, @"C:\Gone\gone.exe", RegistryTargetState.MissingLocal, true, "")], []));
        }
        /// <summary>
        /// Reports every planned item as Removed, so one scanned candidate gives a removal count of
        /// 1.
        /// </summary>
        public Task<RegistryOperationReport> RemoveAsync(RegistryRemovalPlan plan, IReadOnlyList<string> exclusions, CancellationToken token = default) =>
            Fail is not null ? throw Fail : Task.FromResult(new RegistryOperationReport(
                plan.Items.Select(i => new RegistryOutcome(i.Original.Address, Guid.NewGuid(), RegistryActionState.Removed, "", Unknown)).ToArray(), false));
        public Task<RegistryBackupRead> ReadBackupsAsync(CancellationToken token = default) => throw new NotSupportedException();
        public Task<RegistryOperationReport> RestoreAsync(RegistryRestorePlan plan, CancellationToken token = default) => throw new NotSupportedException();
    }

    sealed class Shortcuts : IShortcutMaintenance
    {
        public int Scans;
        public Task<ShortcutScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default)
        {
            Scans++;
            var item = new ShortcutCandidate("desktop", @"C:\Users\u\Desktop\Gone.lnk", @"C:\Gone\gone.exe", ShortcutTargetState.MissingLocal, new FileStamp(1, 2, 10, DateTime.UtcNow, DateTime.UtcNow), new string('A', 64), true, "");
            return Task.FromResult(new ShortcutScan(Guid.NewGuid(), DateTime.UtcNow, [item], []));
        }
        public Task<ShortcutOperationReport> RemoveAsync(ShortcutPlan plan, IReadOnlyList<string> exclusions, CancellationToken token = default) =>
            Task.FromResult(new ShortcutOperationReport(plan.Candidates.Select(c => new ShortcutOutcome(c.Path, Guid.NewGuid(), ShortcutOutcomeState.Removed, "Removed after backup.")).ToArray(), false));
        public Task<ShortcutBackupRead> ReadBackupsAsync(CancellationToken token = default) => throw new NotSupportedException();
        public Task<ShortcutOperationReport> RestoreAsync(IReadOnlyList<ShortcutRestoreRequest> reviewed, IReadOnlyList<string> exclusions, CancellationToken token = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Unlike the maintenance tests, the write time is left as it is.
    /// </summary>
    string Put(string relative)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "data");
        return path;
    }

    // Built as the shell builds it: the Cleanup page's engine factory (roots as KnownCleanupLocations.Discover names them).
    QuickCleanEngine Engine(Registry? registry, Shortcuts? shortcuts, Func<bool>? ready = null) => new(
        () => new CleanupEngine([new("UserTemp-0", "UserTemp", Path.Combine(dir, "Temp"), "*", 0, true, true, null, true),
            new("Thumbnail-1", "Thumbnail", Path.Combine(dir, "Explorer"), "thumbcache_*.db", 0, true, false, null, true)],
            new Files(), new NoProcesses(), new LocalDataStore(Path.Combine(dir, "Data"))),
        registry, shortcuts, () => [], ready ?? (() => true));

    [Fact]
    public async Task StandardRunCleansRegistryShortcutsAndTheDefaultFileCategories()
    {
        string temp = Put("Temp/a.tmp"), thumbnail = Put("Explorer/thumbcache_1.db");

        // QuickCleanScope.All runs all three stages with no pre-cancelled token.
        var report = await Engine(new Registry(), new Shortcuts()).RunAsync(QuickCleanScope.All);

        Assert.Equal(new[] { ("Registry cleanup", QuickCleanState.Completed, 1), ("Shortcut cleanup", QuickCleanState.Completed, 1), ("Cleanup", QuickCleanState.Completed, 1) },
            report.Stages.Select(s => (s.Name, s.State, s.Removed)));
        // Each stage removes 1, which gives 3. Only the temp file has a size, so the bytes come to
        // its 4.
        Assert.Equal((3, 4L, false), (report.Removed, report.Bytes, report.NeedsAttention));
        Assert.False(File.Exists(temp));
        Assert.True(File.Exists(thumbnail)); // an optional category the quick clean leaves to the Cleanup page
    }

    [Fact]
    public async Task RegistryScopeNotReadyMissingServicesAndCancellation()
    {
        var temp = Put("Temp/a.tmp");
        var shortcuts = new Shortcuts();
        // The Registry scope runs just the registry stage. Shortcuts are never scanned, and the
        // temp file stays.
        var only = await Engine(new Registry(), shortcuts).RunAsync(QuickCleanScope.Registry);
        Assert.Equal("Registry cleanup", Assert.Single(only.Stages).Name);
        Assert.Equal(0, shortcuts.Scans);
        Assert.True(File.Exists(temp));

        var registry = new Registry();
        // When the readiness callback returns false, the run throws before any service is scanned.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine(registry, shortcuts, () => false).RunAsync(QuickCleanScope.All));
        Assert.Equal((0, 0), (registry.Scans, shortcuts.Scans));

        using var cancel = new CancellationTokenSource();
        // The registry scan cancels the token and then throws. The expected report is cancelled
        // with no stages, so the shortcut and file stages never ran.
        var cancelled = await Engine(new Registry { OnScan = cancel.Cancel }, shortcuts).RunAsync(QuickCleanScope.All, null, cancel.Token);
        Assert.True(cancelled.Cancelled && cancelled.NeedsAttention);
        Assert.Empty(cancelled.Stages);
        Assert.Equal(0, shortcuts.Scans);
        Assert.True(File.Exists(temp));

        // Missing services give NotPerformed stages, while file cleanup still completes, and the
        // run still needs attention.
        var missing = await Engine(null, null).RunAsync(QuickCleanScope.All);
        Assert.Equal(new[] { QuickCleanState.NotPerformed, QuickCleanState.NotPerformed, QuickCleanState.Completed }, missing.Stages.Select(s => s.State));
        Assert.True(missing.NeedsAttention);
    }

    [Fact]
    public async Task FailingOrUncertainStageNeedsAttention()
    {
        // The exception from RemoveAsync makes the registry stage Partial, with the message as its
        // detail.
        var failed = await Engine(new Registry { Fail = new IOException("Registry write failed.") }, new Shortcuts()).RunAsync(QuickCleanScope.All);
        Assert.Equal((QuickCleanState.Partial, "Registry write failed."), (failed.Stages[0].State, failed.Stages[0].Detail));
        Assert.Equal(3, failed.Stages.Count); // a failed stage does not stop the others
        Assert.True(failed.NeedsAttention);

        // A removal whose completion is unknown stops the run: the later stages are not started.
        var shortcuts = new Shortcuts();
        // A removal with unknown completion ends the run with RecoveryRequired after the first
        // stage, and shortcuts are never scanned.
        var unknown = await Engine(new Registry { Unknown = true }, shortcuts).RunAsync(QuickCleanScope.All);
        Assert.Equal(QuickCleanState.RecoveryRequired, Assert.Single(unknown.Stages).State);
        Assert.Equal(0, shortcuts.Scans);
        Assert.True(unknown.NeedsAttention);
    }
}
