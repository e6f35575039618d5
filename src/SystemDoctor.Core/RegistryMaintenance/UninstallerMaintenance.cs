/*
 * Wraps RegistryMaintenanceService for the uninstaller tree so that backup listings are read one
 * bounded page at a time. Scan, remove and restore calls pass straight through to the inner
 * service. The constructor requires storage that also supports paging and routes the backup
 * repository through PageStorage, which forwards reads and writes but turns List into a
 * single-page request. BackupPage selects the page to request next. ReadBackupsAsync serializes
 * listings, resets the Listed flag, and then reports through BackupPageNotice whether a page was
 * actually listed.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public sealed record UninstallerTargets(string Executable, string Directory);

public sealed record RegistryBackupStoragePage(RegistryBackupListing Listing, int Page, int PageCount);

public sealed class UninstallerMaintenance : IRegistryMaintenance, IRegistryBackupPaging
{
    private readonly RegistryMaintenanceService inner;
    private readonly PageStorage pages;
    /// <summary>
    /// A single permit, so only one ReadBackupsAsync at a time resets and reads the Listed, Page
    /// and Count fields.
    /// </summary>
    private readonly SemaphoreSlim history = new(1, 1);

    public UninstallerMaintenance(IRegistryBackend backend, IRegistryBackupStorage storage)
    {
        // Storage without paging is rejected at construction rather than at the first listing.
        if (storage is not IRegistryBackupStoragePaging paging)
            throw new ArgumentException("The backup store must support bounded pages",
                nameof(storage));
        pages = new(storage, paging);
        // The repository reads through PageStorage, so every listing the inner service makes
        // becomes one ListPage call for the current page.
        inner = new(backend, new RegistryBackupRepository(pages,
            RegistryTreeKind.Uninstaller), null, true);
    }

    public int BackupPage
    {
        get => pages.Page;
        set
        {
            // Only negative pages are rejected here. A larger page goes to ListPage as is, and
            // List throws unless the store answers with a page inside its own count.
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value));
            pages.Page = value;
        }
    }

    public int BackupPageCount => pages.Count;

    /// <summary>
    /// This text holds until the first ReadBackupsAsync call completes.
    /// </summary>
    public string BackupPageNotice { get; private set; } = "All snapshots are shown";

    public Task<RegistryAccess> ReadAccessAsync(CancellationToken token = default)
        => inner.ReadAccessAsync(token);

    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions,
        CancellationToken token = default)
        => inner.ScanAsync(exclusions, token);

    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, bool privacy,
        CancellationToken token = default) => inner.ScanAsync(exclusions, privacy, token);

    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, bool privacy,
        IProgress<RegistryCoverage>? progress, CancellationToken token = default)
        => inner.ScanAsync(exclusions, privacy, progress, token);

    public Task<RegistryOperationReport> RemoveAsync(RegistryRemovalPlan plan,
        IReadOnlyList<string> exclusions, CancellationToken token = default)
        => inner.RemoveAsync(plan, exclusions, token);

    public Task<RegistryOperationReport> RestoreAsync(RegistryRestorePlan plan,
        CancellationToken token = default) => inner.RestoreAsync(plan, token);

    public async Task<RegistryBackupRead> ReadBackupsAsync(CancellationToken token = default)
    {
        await history.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Cleared first so that a listing from an earlier call cannot make this notice claim
            // page information. If the inner read never calls List, the notice reports it
            // unavailable.
            pages.Listed = false;
            var result = await inner.ReadBackupsAsync(token).ConfigureAwait(false);
            // Shows a 1-based page number, so Page 0 with Count 3 reads "Page 1 of 3 of the backup
            // store".
            BackupPageNotice = pages.Listed
                ? $"Page {pages.Page + 1} of {pages.Count} of the backup store"
                : "Backup page information is not available";
            return result;
        }
        finally
        {
            // Released in finally so a failed or cancelled read does not block later ones.
            history.Release();
        }
    }

    private sealed class PageStorage(IRegistryBackupStorage storage,
        IRegistryBackupStoragePaging paging) : IRegistryBackupStorage
    {
        internal int Page;

        /// <summary>
        /// Starts at 1 so BackupPageCount is not zero before any listing.
        /// </summary>
        internal int Count = 1;

        internal bool Listed;

        public void Write(Guid id, byte[] data, bool replace)
        {
            storage.Write(id, data, replace);
        }

        public byte[] Read(Guid id)
        {
            return storage.Read(id);
        }

        public IRegistryBackupLease AcquireRead(Guid id)
        {
            return storage.AcquireRead(id);
        }

        public RegistryBackupListing List(CancellationToken token)
        {
            var page = paging.ListPage(Page, token);
            // Accepts a page only if its number lies in [0, PageCount), it holds at most 200 ids,
            // and it is not truncated. Otherwise it throws IOException and leaves Page, Count and
            // Listed unchanged.
            if (page.Page < 0 || page.PageCount < 1 || page.Page >= page.PageCount ||
                page.Listing.Ids.Count > 200
                || page.Listing.Truncated)
                throw new IOException("The backup store could not be verified");
            // Adopts the page number the store returned, which can differ from the one requested.
            Page = page.Page;
            Count = page.PageCount;
            Listed = true;
            return page.Listing;
        }
    }
}
