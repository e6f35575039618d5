/*
 * Keeps each backup as one file named by its id in D format plus the record extension, capped at
 * 512 KiB. Files are written atomically through ShortcutFiles and read through a lease. Listing
 * sorts files newest first and pages them 200 at a time, reporting names that are not GUIDs as
 * problems.
 */
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Tuneup;
using SystemDoctor.Windows.Shortcuts;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>Stores the current user's Registry backups by id, one file each, in a folder of the app's data folder.</summary>
public sealed class RegistryBackupStorage(string directory) : IRegistryBackupStorage, IRegistryBackupStoragePaging, ITuneupBackupPaging
{
    private const int MaximumBytes = 524_288, PageSize = 200;

    private sealed class FileLease(ShortcutFiles.Lease file) : IRegistryBackupLease
    {
        public byte[] Content => file.Content;
        public void Dispose() => file.Dispose();
    }

    public void Write(Guid id, byte[] data, bool replace)
    {
        // An empty id, or data above 524,288 bytes, is refused before any file is touched.
        if (id == Guid.Empty || data.Length > MaximumBytes) throw new IOException("Registry backup write is invalid.");
        Directory.CreateDirectory(directory);
        // replace is passed through, so the caller decides whether an existing backup may be
        // overwritten.
        ShortcutFiles.WriteAtomic(directory, PathFor(id), data, replace, 0);
    }

    public byte[] Read(Guid id)
    {
        using var lease = AcquireRead(id);
        return lease.Content;
    }

    public IRegistryBackupLease AcquireRead(Guid id) => id == Guid.Empty
        ? throw new IOException("Registry backup id is invalid.")
        : new FileLease(ShortcutFiles.Open(directory, PathFor(id), false, MaximumBytes));

    /// <summary>The newest page; older backups are reached through ListPage.</summary>
    public RegistryBackupListing List(CancellationToken token)
    {
        var page = ListPage(0, token);
        // Truncated is true only when more than one page exists.
        return page.Listing with { Truncated = page.PageCount > 1 };
    }

    public RegistryBackupStoragePage ListPage(int page, CancellationToken token)
    {
        if (page < 0) throw new ArgumentOutOfRangeException(nameof(page));
        var sorted = Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*" + RegistryBackupRecord.FileExtension)
                .OrderByDescending(File.GetLastWriteTimeUtc).ThenBy(Path.GetFileName, StringComparer.Ordinal).ToArray()
            : [];
        // There is always at least one page, so an empty or missing folder yields page 0 with no
        // ids. Example: 450 files give (450 + 199) / 200 = 3 pages, and a request for page 5 is
        // clamped to page 2, which holds the last 50.
        var pageCount = Math.Max(1, (sorted.Length + PageSize - 1) / PageSize);
        page = Math.Min(page, pageCount - 1);
        var ids = new List<Guid>();
        var problems = new List<string>();
        foreach (var path in sorted.Skip(page * PageSize).Take(PageSize))
        {
            token.ThrowIfCancellationRequested();
            // Only names that parse in the D format, as PathFor writes them, become ids.
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out var id)) ids.Add(id);
            else problems.Add("Unsafe backup id stopped: " + Path.GetFileName(path));
        }
        return new RegistryBackupStoragePage(new RegistryBackupListing(ids, false, problems), page, pageCount);
    }

    TuneupBackupPage ITuneupBackupPaging.ListPage(int page, CancellationToken token)
    {
        var listed = ListPage(page, token);
        return new(listed.Listing, listed.Page, listed.PageCount);
    }

    private string PathFor(Guid id) => Path.Combine(directory, id.ToString("D") + RegistryBackupRecord.FileExtension);
}
