/*
 * Finds per-user recent-file history, removes chosen entries through a recovery-backed file
 * service, and later restores or reconciles them. A scan probes each configured root, keeps only
 * files whose path maps back to that root's category, and remembers itself as the issued scan.
 * Cleaning accepts items only from that exact scan and profile. Scan, clean and recover run one at
 * a time behind a single semaphore and off the caller's thread via Task.Run. History shows only
 * file removals whose original path still maps to a category here.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Security.AccessControl;
using System.Security.Principal;
using SystemDoctor.Core;

namespace SystemDoctor.Windows.RecentHistory;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.TempFileCleanup;
using SystemDoctor.Windows.FileTools;
using SystemDoctor.Core.FileTools;

public sealed partial class RecentHistoryFiles : IDisposable
{
    /// <summary>
    /// Each category maps to normalized absolute roots, de-duplicated case-insensitively; the map
    /// does not change after construction.
    /// </summary>
    readonly IReadOnlyDictionary<HistoryFileCategory, IReadOnlyList<string>> roots;
    /// <summary>
    /// Identity of the operator, machine and roots; a scan carries it, and cleaning rejects a scan
    /// whose profile differs.
    /// </summary>
    readonly string profile;
    readonly FileAccessService files;
    /// <summary>
    /// A single permit keeps scan, clean and recover from overlapping, so issued cannot be replaced
    /// while a clean is validating against it.
    /// </summary>
    readonly SemaphoreSlim operation = new(1, 1);
    /// <summary>
    /// Replaced on every scan, so an older scan fails validation once a newer one exists.
    /// </summary>
    HistoryFileScan? issued;

    /// <summary>
    /// Uses the user's Recent and roaming Office folders and keeps the recovery log under
    /// appDataDirectory\Logs. It defaults to always ready and no exclusions.
    /// </summary>
    public RecentHistoryFiles(string appDataDirectory,
        Func<bool>? ready = null,
        Func<IReadOnlyList<string>>? exclusions = null)
        : this(ProductRoots(),
               Path.Combine(appDataDirectory, "Logs", "recent-files-recovery.json"),
               ready ?? (() => true),
               exclusions ?? (() => []))
    {
    }

    static IReadOnlyDictionary<HistoryFileCategory, IReadOnlyList<string>> ProductRoots()
    {
        string recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Fails early rather than combining onto an empty base, which would produce relative roots
        // that the constructor rejects.
        if (string.IsNullOrWhiteSpace(recent) || string.IsNullOrWhiteSpace(roaming))
            throw new IOException("Per-user application data directories are unavailable.");

        return new Dictionary<HistoryFileCategory, IReadOnlyList<string>>
        {
            [HistoryFileCategory.ExplorerRecent] = new[] { recent },
            [HistoryFileCategory.JumpLists] = [
                Path.Combine(recent, "AutomaticDestinations"),
                Path.Combine(recent, "CustomDestinations")],
            [HistoryFileCategory.OfficeRecent] = new[] {
                Path.Combine(roaming, "Microsoft", "Office", "Recent")
            }
        };
    }

    internal RecentHistoryFiles(IReadOnlyDictionary<HistoryFileCategory, IReadOnlyList<string>> roots,
        string recovery, Func<bool> ready, Func<IReadOnlyList<string>> exclusions)
    {
        // Every key must be a defined category and every root fully qualified. An empty map passes
        // and yields scans with no items.
        if (roots.Any(p => !Enum.IsDefined(p.Key) || p.Value.Any(s => string.IsNullOrWhiteSpace(s) ||
                                                                    !Path.IsPathFullyQualified(s))))
            throw new IOException("File roots are invalid.");
        this.roots = roots.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value.Select(FileAccessPolicy.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        // Ordering by key keeps the profile independent of dictionary enumeration order.
        profile = RegistryHash.Of(new { FileAccessSecurity.Operator, Environment.MachineName, Roots = this.roots.OrderBy(p => p.Key).ToArray() });
        string[] guards = [Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            AppContext.BaseDirectory];
        // Blank special-folder results are dropped so only real paths become protected roots for
        // the file service.
        var protectedRoots = guards.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        files = new FileAccessService(recovery, exclusions, ready, protectedRoots);
    }

    public string HistoryNotice => files.HistoryNotice;
    public int HistoryPage => files.HistoryPage;
    public int HistoryPageCount => files.HistoryPageCount;

    public async Task<HistoryFileScan> ScanAsync(CancellationToken token = default)
    {
        await operation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var warnings = new List<string>();
                // Warnings fill up while ToArray enumerates. That argument is evaluated before the
                // constructor runs, so the scan receives the complete list.
                var scan = new HistoryFileScan(Guid.NewGuid(), DateTime.UtcNow, profile, roots.SelectMany(r => r.Value.SelectMany(root =>
                {
                    token.ThrowIfCancellationRequested();
                    var result = TempFileCollector.Probe(root, token);
                    if (!result.Available) warnings.Add($"{root}: {result.Status ?? "Unavailable"}");
                    // A probed file is kept only if CategoryFor maps its path to the category
                    // being walked.
                    return result.Files.Where(f => CategoryFor(f.Path) == r.Key).Select(
                        f => new HistoryFileItem(f.Path, r.Key, f.Snapshot!, f.Available && f.Snapshot is not null,
                            f.Available ? "Safe for file manager" : "In use or unreadable; it stays in place."));
                })).ToArray(), warnings);
                issued = scan;
                return scan;
            }, token).ConfigureAwait(false);
        }
        finally { operation.Release(); }
    }

    void ValidateSelection(HistoryFileScan scan, HistoryFileItem item)
    {
        RegistryPolicy.RequireFresh(scan.CreatedUtc, DateTime.UtcNow);
        // The scan must be the issued one, with the same id, timestamp and profile. The item must
        // still be cleanable, map to its stated category, and compare equal to a cleanable issued
        // item.
        if (issued is null || scan.Id != issued.Id || scan.CreatedUtc != issued.CreatedUtc ||
            scan.ProfileId != profile ||
            !item.CanClean || item.Snapshot is null ||
            CategoryFor(item.Path) != item.Category ||
            !issued.Items.Any(i => i == item && i.CanClean))
            throw new IOException("Scan history is not elevated.");
    }

    public async Task<IReadOnlyList<FileAccessResult>> CleanAsync(HistoryFileScan scan, IReadOnlyList<HistoryFileItem> selected,
        CancellationToken token = default)
    {
        // Paths are de-duplicated case-insensitively with the first item kept, so one file is
        // never cleaned twice in a call.
        var items = selected.DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        await operation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                // Every item is validated before Clean runs, so one bad item aborts the whole
                // batch with nothing removed.
                foreach (var item in items)
                    ValidateSelection(scan, item);
                return files.Clean(items.Select(i => (i.Path, i.Snapshot!)).ToArray(), token);
            }, token).ConfigureAwait(false);
        }
        finally { operation.Release(); }
    }

    bool Owns(FileAccessRecord record) => record.Action switch
    {
        FileAction.RemoveToRecovery => !record.Before.IsDirectory && CategoryFor(record.Original).HasValue,
        _ => false
    };

    public IReadOnlyList<FileAccessRecord> History(int page = 0, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Filtering happens after the service pages, so a page can hold fewer records than the
        // service's page size.
        var result = files.History(page, token).Where(Owns).ToArray();
        token.ThrowIfCancellationRequested();
        return result;
    }
    /// <summary>
    /// Recovery of an id on the first page of owned history goes straight to the service. Otherwise
    /// the record is looked up in the recovery backup and must pass the ownership check.
    /// </summary>
    async Task<FileAccessResult> RecoverAsync(Guid id, bool reconcile, CancellationToken token)
    {
        await operation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // History takes no semaphore, so calling it while holding the lock cannot block.
                if (History(0, token).Any(r => r.Id == id)) return files.Recover(id, reconcile, token);
                var backup = files.RecoveryBackup(id, token);
                var record = backup.Moves.Timeline().First(r => r.Id == id);
                if (!Owns(record) || !CategoryFor(record.Original).HasValue) throw new IOException("Recovery history is invalid.");
                return files.Recover(id, reconcile, token);
            }, token).ConfigureAwait(false);
        }
        finally { operation.Release(); }
    }
    public Task<FileAccessResult> RestoreAsync(Guid id, CancellationToken token = default) => RecoverAsync(id, false, token);
    public Task<FileAccessResult> ReconcileAsync(Guid id, CancellationToken token = default) => RecoverAsync(id, true, token);
    public void Dispose() => files.Dispose();
}
