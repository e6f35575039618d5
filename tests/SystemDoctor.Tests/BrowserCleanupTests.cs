/*
 * Builds a small app-data tree under a temp folder, with a Chrome Default profile holding a cache
 * file and History and Cookies databases, and a Firefox profile with a cache and places.sqlite.
 * BrowserCleanupService is then driven through plain .NET file access and a configurable store
 * guard. Scan results are checked item by item, then Clean is checked against the files and table
 * row counts left on disk. Running browsers, exclusions, altered or unsupported items and a guard
 * that fails Verify must each leave the data in place.
 */
using Microsoft.Data.Sqlite;
using SystemDoctor.Core.BrowserCleanup;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Windows.BrowserCleanup;
using SystemDoctor.Windows.BrowserData;

namespace SystemDoctor.Tests;

public sealed class BrowserCleanupTests : IDisposable
{
    /// <summary>
    /// Every test instance gets its own temp tree; Local and Roaming are passed to the service as
    /// the two app-data folders.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("browser-cleanup-").FullName;
    string Local => Path.Combine(root, "Local");
    string Roaming => Path.Combine(root, "Roaming");
    string Chrome => Path.Combine(Local, "Google", "Chrome", "User Data", "Default");
    string ChromeCache => Path.Combine(Chrome, "Cache", "Cache_Data", "f_000001");
    /// <summary>
    /// The Firefox profile sits under Roaming, while its cache is written under Local with the same
    /// profile folder name.
    /// </summary>
    string FirefoxProfile => Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles", "abcd.default-release");

    public BrowserCleanupTests()
    {
        Write(Path.Combine(Chrome, "Preferences"));
        Write(ChromeCache);
        Database(Path.Combine(Chrome, "History"), "CREATE TABLE urls(id INTEGER); CREATE TABLE visits(id INTEGER); CREATE TABLE downloads(id INTEGER); INSERT INTO urls VALUES(1); INSERT INTO visits VALUES(1); INSERT INTO downloads VALUES(1);");
        Database(Path.Combine(Chrome, "Network", "Cookies"), "CREATE TABLE cookies(id INTEGER); INSERT INTO cookies VALUES(1);");
        Write(Path.Combine(Local, "Mozilla", "Firefox", "Profiles", "abcd.default-release", "cache2", "entries", "A1"));
        Database(Path.Combine(FirefoxProfile, "places.sqlite"), "CREATE TABLE moz_places(id INTEGER, foreign_count INTEGER); CREATE TABLE moz_historyvisits(place_id INTEGER); " +
            "CREATE TABLE moz_annos(place_id INTEGER, anno_attribute_id INTEGER); CREATE TABLE moz_anno_attributes(id INTEGER, name TEXT); INSERT INTO moz_places VALUES(1, 1), (2, 0), (3, 0); " +
            "INSERT INTO moz_historyvisits VALUES(1), (2), (3); INSERT INTO moz_anno_attributes VALUES(1, 'downloads/destinationFileURI'); INSERT INTO moz_annos VALUES(2, 1);");
    }

    public void Dispose() => Directory.Delete(root, true);

    static void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Ten zero bytes, so every plain file here is 10 bytes long.
        File.WriteAllBytes(path, new byte[10]);
    }

    static void Database(string path, string sql)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Pooling is off so the connection really closes and holds no lock on the file for later
        // counts or the final directory delete.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        using var command = new SqliteCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    static long Count(string path, string table)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        using var command = new SqliteCommand("SELECT COUNT(*) FROM " + table, connection);
        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>Plain .NET stand-in for the Win32 handle calls of NativeFileAccess.</summary>
    sealed class Files : ICleanupFileAccess
    {
        public IEnumerable<string> Enumerate(CleanupRoot root, CancellationToken cancellationToken) => Directory.EnumerateFiles(root.Path, root.Pattern, SearchOption.AllDirectories);
        public FileStamp Capture(CleanupRoot root, string path) => new(0, 0, new FileInfo(path).Length, File.GetLastWriteTimeUtc(path), File.GetCreationTimeUtc(path));
        /// <summary>
        /// Deletes without comparing stamps, so these tests never take a changed-file path.
        /// </summary>
        public FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate)
        {
            File.Delete(candidate.Path);
            return new(RemovalState.Deleted, "Deleted.");
        }
    }

    /// <summary>Stands in for BrowserColdJournal, whose pins and journal handle are Win32 calls.</summary>
    sealed class Guard(bool cold = true) : IBrowserStoreGuard
    {
        /// <summary>
        /// Verify throws when the guard is built not cold, which is how the rollback test makes
        /// record cleaning fail.
        /// </summary>
        public void Verify() { if (!cold) throw new IOException("Browser rollback journal is hot."); }
        public void Dispose() { }
    }

    /// <summary>
    /// Defaults: no browser running, no exclusions, and a guard that stays cold.
    /// </summary>
    BrowserCleanupService Service(Func<string, bool>? running = null, IReadOnlyList<string>? exclusions = null, bool cold = true) =>
        new(Local, Roaming, running ?? (_ => false), new BrowserRecordCleanup(_ => new Guard(cold)), () => exclusions ?? [], null, new Files());

    static BrowserCleanupItem Find(IReadOnlyList<BrowserCleanupItem> items, string browser, BrowserDataKind kind) => items.Single(x => x.Browser == browser && x.Kind == kind);

    [Fact]
    public void ScanFindsChromiumAndFirefoxProfilesAndCleanRemovesTheChosenKinds()
    {
        var service = Service();
        var items = service.Scan();

        // The scan reports a fixed grid of 24 items, including browsers absent from the tree,
        // which come back NotFound.
        Assert.Equal(24, items.Count);
        Assert.All(items.Where(x => x.Browser is "Microsoft Edge" or "Opera" or "Opera GX"), x => Assert.Equal(BrowserCleanupState.NotFound, x.State));
        // One Chrome cache file, f_000001; the Firefox cache item takes the Roaming profile folder
        // name; no Firefox cookie database was created, so that item is NotFound.
        Assert.Equal(1, Find(items, "Google Chrome", BrowserDataKind.Cache).FileCount);
        Assert.Equal("abcd.default-release", Find(items, "Firefox", BrowserDataKind.Cache).Profile);
        Assert.Equal(BrowserCleanupState.NotFound, Find(items, "Firefox", BrowserDataKind.Cookies).State);
        var chosen = new[] { BrowserDataKind.Cache, BrowserDataKind.History, BrowserDataKind.Cookies }.Select(k => Find(items, "Google Chrome", k))
            .Append(Find(items, "Firefox", BrowserDataKind.History)).ToArray();
        Assert.All(chosen, x => Assert.Equal(BrowserCleanupState.Ready, x.State));

        var result = service.Clean(chosen);

        // The four chosen items give four removals and nothing kept.
        Assert.Equal((4, 0, false), (result.RemovedFiles, result.KeptFiles, result.RecoveryRequired));
        Assert.False(File.Exists(ChromeCache));
        // Clearing Chrome history empties urls and visits but leaves the downloads row.
        Assert.Equal((0, 0, 1), (Count(Path.Combine(Chrome, "History"), "urls"), Count(Path.Combine(Chrome, "History"), "visits"), Count(Path.Combine(Chrome, "History"), "downloads")));
        Assert.Equal(0, Count(Path.Combine(Chrome, "Network", "Cookies"), "cookies"));
        var places = Path.Combine(FirefoxProfile, "places.sqlite");
        // Every visit goes but only one of the three places, and the download annotation stays;
        // the Firefox cache under Local was not chosen and survives.
        Assert.Equal((2, 0, 1), (Count(places, "moz_places"), Count(places, "moz_historyvisits"), Count(places, "moz_annos")));
        Assert.True(Directory.EnumerateFiles(Path.Combine(Local, "Mozilla"), "*", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public void RunningBrowsersExcludedPathsAndUnreviewedOrUnsupportedItemsAreKept()
    {
        var running = Service(running: browser => browser == "Google Chrome");
        var items = running.Scan();
        var result = running.Clean([Find(items, "Google Chrome", BrowserDataKind.Cache), Find(items, "Google Chrome", BrowserDataKind.History)]);
        // Chrome is reported as running, so both its items are kept and nothing on disk changes.
        Assert.Equal((0, 2), (result.RemovedFiles, result.KeptFiles));
        Assert.True(File.Exists(ChromeCache));
        Assert.Equal(1, Count(Path.Combine(Chrome, "History"), "urls"));

        var excluded = Service(exclusions: [Path.Combine(Chrome, "Cache")]);
        items = excluded.Scan();
        // Excluding the Cache folder keeps its single file.
        Assert.Equal(1, excluded.Clean([Find(items, "Google Chrome", BrowserDataKind.Cache)]).KeptFiles);
        Assert.True(File.Exists(ChromeCache));

        var service = Service();
        items = service.Scan();
        var explorer = Find(items, "Internet Explorer", BrowserDataKind.History);
        Assert.Equal(BrowserCleanupState.Unsupported, explorer.State);
        var cache = Find(items, "Google Chrome", BrowserDataKind.Cache);
        // An Unsupported item, an item altered after the scan (Bytes set to 0) and a NotFound item
        // are each kept, and none is removed.
        result = service.Clean([explorer, cache with { Bytes = 0 }, Find(items, "Firefox", BrowserDataKind.Cookies)]);
        Assert.Equal((0, 3), (result.RemovedFiles, result.KeptFiles));
        Assert.True(File.Exists(ChromeCache));
    }

    [Fact]
    public void AJournalThatIsNoLongerColdRollsTheRecordCleanBack()
    {
        var service = Service(cold: false);
        var items = service.Scan();
        var result = service.Clean([Find(items, "Google Chrome", BrowserDataKind.History), Find(items, "Google Chrome", BrowserDataKind.DownloadHistory)]);
        // The guard fails Verify, so both record cleans roll back without needing recovery and the
        // rows remain.
        Assert.Equal((0, 2, false), (result.RemovedFiles, result.KeptFiles, result.RecoveryRequired));
        Assert.Equal((1, 1), (Count(Path.Combine(Chrome, "History"), "urls"), Count(Path.Combine(Chrome, "History"), "downloads")));

        // The rest uses the real cold-journal guard, which needs Windows.
        if (!OperatingSystem.IsWindows()) return;
        // With a History-wal file beside the database, the real cleaner keeps the history item and
        // its rows.
        Write(Path.Combine(Chrome, "History-wal"));
        var cleaner = new BrowserRecordCleanup();
        var history = cleaner.Scan("Google Chrome", "Default", Chrome).Single(x => x.Kind == BrowserDataKind.History);
        Assert.Equal(1, cleaner.Clean(history).KeptFiles);
        Assert.Equal(1, Count(Path.Combine(Chrome, "History"), "urls"));
    }
}
