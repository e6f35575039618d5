/*
 * Scans a browser profile for its history, download history and cookie stores, and deletes those
 * records inside the SQLite files. Scan maps each of the three kinds to a database file and
 * reports whether that file exists. Clean groups the items by database file and runs one
 * transaction per file. Each transaction runs the browser's statement list, filtered to the chosen
 * kinds and to the tables the file actually has, checks the store guard captured before opening,
 * and then commits. A caught failure in one file counts that file's items as kept and does not
 * stop the other files.
 */
using System.ComponentModel;
using Microsoft.Data.Sqlite;
using SystemDoctor.Core.BrowserCleanup;

namespace SystemDoctor.Windows.BrowserData;

/// <summary>Held from before a browser database is opened until its commit; Verify throws if the store stopped being cold.</summary>
internal interface IBrowserStoreGuard : IDisposable
{
    /// <summary>
    /// Clean calls this after all deletes and before Commit; a caught exception from it rolls the
    /// transaction back and counts the group as kept.
    /// </summary>
    void Verify();
}

/// <summary>Removes history, download history and cookies from a closed browser's SQLite stores.</summary>
public sealed class BrowserRecordCleanup : IBrowserRecordBatchCleanup
{
    static readonly BrowserDataKind[] Kinds = [BrowserDataKind.History, BrowserDataKind.DownloadHistory, BrowserDataKind.Cookies];

    // Run in this order, each only where its table exists.
    static readonly (BrowserDataKind Kind, string Table, string Sql)[] Chromium =
    [
        (BrowserDataKind.History, "visit_source", "DELETE FROM visit_source"),
        (BrowserDataKind.History, "visits", "DELETE FROM visits"),
        (BrowserDataKind.History, "keyword_search_terms", "DELETE FROM keyword_search_terms"),
        (BrowserDataKind.History, "segment_usage", "DELETE FROM segment_usage"),
        (BrowserDataKind.History, "segments", "DELETE FROM segments"),
        (BrowserDataKind.History, "urls", "DELETE FROM urls"),
        (BrowserDataKind.DownloadHistory, "downloads_url_chains", "DELETE FROM downloads_url_chains"),
        (BrowserDataKind.DownloadHistory, "downloads_slices", "DELETE FROM downloads_slices"),
        (BrowserDataKind.DownloadHistory, "downloads", "DELETE FROM downloads"),
        (BrowserDataKind.Cookies, "cookies", "DELETE FROM cookies"),
    ];

    /// <summary>
    /// Download annotations go first. When history and downloads are both chosen, places that
    /// carried only download annotations become free for the moz_places delete; when only history
    /// is chosen, those annotations remain and keep their places.
    /// </summary>
    static readonly (BrowserDataKind Kind, string Table, string Sql)[] Firefox =
    [
        (BrowserDataKind.DownloadHistory, "moz_annos", "DELETE FROM moz_annos WHERE anno_attribute_id IN (SELECT id FROM moz_anno_attributes WHERE name LIKE 'downloads/%')"),
        (BrowserDataKind.History, "moz_historyvisits", "DELETE FROM moz_historyvisits"),
        (BrowserDataKind.History, "moz_inputhistory", "DELETE FROM moz_inputhistory"),
        // Bookmarked places and places that still carry annotations (downloads) stay.
        (BrowserDataKind.History, "moz_places", "DELETE FROM moz_places WHERE foreign_count = 0 AND id NOT IN (SELECT place_id FROM moz_annos)"),
        (BrowserDataKind.Cookies, "moz_cookies", "DELETE FROM moz_cookies"),
    ];

    /// <summary>
    /// Maps a database path to a guard; Clean calls it before the connection opens, so the guard
    /// covers the whole session.
    /// </summary>
    readonly Func<string, IBrowserStoreGuard> capture;

    public BrowserRecordCleanup() : this(BrowserColdJournal.Capture) { }

    internal BrowserRecordCleanup(Func<string, IBrowserStoreGuard> capture) => this.capture = capture;

    public IReadOnlyList<BrowserCleanupItem> Scan(string browser, string profile, string profileRoot) =>
        Kinds.Select(kind =>
        {
            // Firefox history and downloads share places.sqlite, and Chromium history and
            // downloads share History, so two items can point at the same file.
            var store = new FileInfo(Database(browser, profileRoot, kind));
            // Each scan makes fresh ids. The reported size is the whole database file, not the
            // part one kind takes, and is 0 when the file is missing.
            return new BrowserCleanupItem(Guid.NewGuid(), browser, profile, kind,
                store.Exists ? BrowserCleanupState.Ready : BrowserCleanupState.NotFound,
                store.Exists ? Describe(kind) : "No " + store.Name + " store found.", store.FullName, 0, store.Exists ? store.Length : 0);
        }).ToArray();

    public BrowserCleanupResult Clean(BrowserCleanupItem item) => Clean([item]);

    /// <summary>One transaction per database; the guard is verified right before the commit, and a failure rolls everything in it back.</summary>
    public BrowserCleanupResult Clean(IReadOnlyList<BrowserCleanupItem> items)
    {
        int removed = 0, kept = 0;
        var details = new List<string>();
        var recovery = false;
        // Grouping by path, ignoring case, puts kinds that share a database into one transaction;
        // for example, Chromium History and DownloadHistory both go to History.
        foreach (var group in items.GroupBy(x => x.Location, StringComparer.OrdinalIgnoreCase))
        {
            // Set just before Commit, so a failure after it flags recovery, because the store may
            // already hold the change.
            var committing = false;
            try
            {
                // The first item's browser picks the statement list; the filter keeps the list
                // order and drops statements for kinds nobody asked for.
                var statements = (group.First().Browser == "Firefox" ? Firefox : Chromium).Where(x => group.Any(i => i.Kind == x.Kind)).ToArray();
                using var guard = capture(group.Key);
                // Pooling is off, so disposing the connection releases the file instead of leaving
                // it open in a pool.
                using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = group.Key, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
                connection.Open();
                // The rollback journal stays in memory, so the browser's own journal and WAL side files are never written.
                Execute(connection, null, "PRAGMA journal_mode=MEMORY");
                using var transaction = connection.BeginTransaction();
                // Tables are listed inside the transaction, so statements for tables a store lacks
                // are skipped instead of failing.
                var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", connection, transaction))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) tables.Add(reader.GetString(0));
                foreach (var statement in statements.Where(x => tables.Contains(x.Table))) Execute(connection, transaction, statement.Sql);
                guard.Verify();
                committing = true;
                transaction.Commit();
                // Counts items, not rows: a group holding History and DownloadHistory adds 2.
                removed += group.Count();
                details.Add(group.Key + ": removed " + string.Join(", ", group.Select(x => x.Kind)) + ".");
            }
            catch (Exception e) when (e is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
            {
                kept += group.Count();
                recovery |= committing;
                details.Add(group.Key + ": kept. " + e.Message);
            }
        }
        return new(removed, kept, details, recovery);
    }

    static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = new SqliteCommand(sql, connection, transaction);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Chromium cookies are looked for under Network first, with the profile root as fallback; the
    /// fallback is returned even when it does not exist, so Scan reports it as NotFound.
    /// </summary>
    static string Database(string browser, string profileRoot, BrowserDataKind kind) =>
        browser == "Firefox" ? Path.Combine(profileRoot, kind == BrowserDataKind.Cookies ? "cookies.sqlite" : "places.sqlite")
        : kind != BrowserDataKind.Cookies ? Path.Combine(profileRoot, "History")
        : File.Exists(Path.Combine(profileRoot, "Network", "Cookies")) ? Path.Combine(profileRoot, "Network", "Cookies") : Path.Combine(profileRoot, "Cookies");

    static string Describe(BrowserDataKind kind) => kind switch
    {
        BrowserDataKind.History => "Visited pages and their visits; bookmarks stay.",
        BrowserDataKind.DownloadHistory => "The list of downloads; downloaded files stay.",
        _ => "Cookies; websites will sign you out."
    };
}
