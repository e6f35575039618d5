/*
 * Keeps registry backups, one file per GUID, in an Entries folder under a per-kind folder in local
 * application data. Each operation first takes a lease that pins the parent folders and validates
 * their security. Writes also require administrator rights and create the folders with
 * ServiceStorageSecurity attributes. Files are named by the D-format GUID plus the record
 * extension, capped at 524,288 bytes, and written through ShortcutFiles. Listing returns at most
 * 200 ids, newest first. Paging orders by write time, then by name.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.Services;
using SystemDoctor.Windows.Shortcuts;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>Stores Registry backups in an admin-only directory by id.</summary>
public sealed class ContextMenuStorage : IRegistryBackupStorage, IRegistryBackupStoragePaging
{
    [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateDirectory(string path, IntPtr attributes);

    /// <summary>
    /// The per-kind folder, for example ...\SystemDoctor\ComComponentBackups.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// The Entries child of root, where the backup files live.
    /// </summary>
    private readonly string directory;

    public ContextMenuStorage() : this(RegistryTreeKind.ContextMenu) { }

    internal ContextMenuStorage(RegistryTreeKind kind)
    {
        var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SystemDoctor");
        // Any other kind throws at construction, before any path is used.
        var name = kind switch
        {
            RegistryTreeKind.ContextMenu => "RegistryBackups",
            RegistryTreeKind.ComComponents => "ComComponentBackups",
            RegistryTreeKind.Uninstaller => "UninstallerBackups",
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        root = Path.Combine(common, name);
        directory = Path.Combine(root, "Entries");
    }

    /// <summary>
    /// Releases the pins in reverse order of acquisition, innermost folder first.
    /// </summary>
    private sealed class DirectoryLease(List<IDisposable> pins) : IDisposable
    {
        public void Dispose()
        {
            foreach (var pin in pins.AsEnumerable().Reverse())
            {
                pin.Dispose();
            }
        }
    }

    /// <summary>
    /// Pins the parent of root, then root, then Entries, in that order, creating each of the last
    /// two when create is true. If any step fails, the pins taken so far are released in reverse
    /// and the exception is rethrown.
    /// </summary>
    private IDisposable Acquire(bool create)
    {
        var pins = new List<IDisposable>();
        try
        {
            var parent = Path.GetDirectoryName(root);
            pins.Add(Cleanup.NativeFileAccess.PinParents(parent, parent, false));
            foreach (var path in new[] { root, directory })
            {
                if (create)
                {
                    using var attributes = new ServiceStorageSecurity.Attributes();
                    if (!CreateDirectory(path, attributes.Pointer))
                    {
                        var error = Marshal.GetLastWin32Error();
                        // Only error 183 is tolerated. Any other failure throws, and a tolerated
                        // folder is still pinned and validated below.
                        if (error != 183)
                        {
                            throw new Win32Exception(error);
                        }
                    }
                }
                pins.Add(Cleanup.NativeFileAccess.PinParents(path, path, false));
                ServiceStorageSecurity.ValidateDirectory(path);
            }
            return new DirectoryLease(pins);
        }
        catch
        {
            foreach (var pin in pins.AsEnumerable().Reverse())
            {
                pin.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Owns both the file lease and the folder pins. Disposal releases the file first, then the
    /// folders.
    /// </summary>
    private sealed class FileLease(ShortcutFiles.Lease file, IDisposable pins) : IRegistryBackupLease
    {
        public byte[] Content => file.Content;
        public void Dispose() { file.Dispose(); pins.Dispose(); }
    }

    public void Write(Guid id, byte[] data, bool replace)
    {
        if (!WindowsServiceBackend.IsAdministrator) throw new UnauthorizedAccessException("Registry backup storage requires administrator rights.");
        // The size cap matches the 524,288-byte limit used when opening files for reading.
        if (id == Guid.Empty || data.Length > 524_288) throw new IOException("Registry backup write is invalid.");
        using var lease = Acquire(true);
        using var attributes = new ServiceStorageSecurity.Attributes();
        var path = PathFor(id);
        // When replacing, the existing file is validated before it is overwritten, and the result
        // is validated again afterwards.
        if (replace) ServiceStorageSecurity.ValidateFile(path);
        ShortcutFiles.WriteAtomic(directory, path, data, replace, attributes.Pointer);
        ServiceStorageSecurity.ValidateFile(path);
    }

    public byte[] Read(Guid id)
    {
        // The lease, pins included, is released as soon as the content has been returned.
        using var lease = AcquireRead(id);
        return lease.Content;
    }

    public IRegistryBackupLease AcquireRead(Guid id)
    {
        // Unlike Write, reading does not check for administrator rights.
        if (id == Guid.Empty) throw new IOException("Registry backup id is invalid.");
        // Folders are pinned without being created.
        var pins = Acquire(false);
        ShortcutFiles.Lease? file = null;
        try
        {
            var path = PathFor(id);
            file = ShortcutFiles.Open(directory, path, false, 524_288);
            ServiceStorageSecurity.ValidateFile(path);
            // On success the file lease and pins pass to FileLease. On failure the catch below
            // releases both.
            return new FileLease(file, pins);
        }
        catch
        {
            file?.Dispose();
            pins.Dispose();
            throw;
        }
    }

    public RegistryBackupListing List(CancellationToken token)
    {
        // A missing folder yields an empty, untruncated listing, and no lease is taken.
        if (!Directory.Exists(directory)) return new RegistryBackupListing([], false, []);
        using var lease = Acquire(false);
        // The 201st newest file only signals truncation. With 250 files, 200 ids are returned and
        // truncated is true.
        var files = Directory.EnumerateFiles(directory, "*" + RegistryBackupRecord.FileExtension)
            .OrderByDescending(File.GetLastWriteTimeUtc).Take(201).ToArray();
        var ids = new List<Guid>();
        var problems = new List<string>();
        foreach (var path in files.Take(200))
        {
            token.ThrowIfCancellationRequested();
            // Names that are not an exact D-format GUID are skipped and reported as problems.
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out var id)) ids.Add(id);
            else problems.Add("Unsafe backup id stopped.");
        }
        return new RegistryBackupListing(ids, files.Length > 200, problems);
    }

    public RegistryBackupStoragePage ListPage(int page, CancellationToken token)
    {
        if (page < 0) throw new ArgumentOutOfRangeException(nameof(page));
        if (!Directory.Exists(directory)) return new RegistryBackupStoragePage(new RegistryBackupListing([], false, []), 0, 1);
        using var lease = Acquire(false);
        var sorted = Directory.EnumerateFiles(directory, "*" + RegistryBackupRecord.FileExtension)
            .Select(path => { token.ThrowIfCancellationRequested(); return path; })
            .OrderByDescending(File.GetLastWriteTimeUtc).ThenBy(Path.GetFileName, StringComparer.Ordinal).ToArray();
        // For 450 files, ceil(2.25) gives 3 pages, and a request for page 7 is clamped to page 2,
        // which covers files 400 to 449. With no files there is one empty page.
        var pageCount = Math.Max(1, (int)Math.Ceiling(sorted.Length / 200d));
        page = Math.Min(page, pageCount - 1);
        var ids = new List<Guid>();
        var problems = new List<string>();
        foreach (var path in sorted.Skip(page * 200).Take(200))
        {
            token.ThrowIfCancellationRequested();
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out var id)) ids.Add(id);
            else problems.Add("Unsafe backup id stopped: " + Path.GetFileName(path));
        }
        // Truncated is always false here, because every file can be reached through some page.
        return new RegistryBackupStoragePage(new RegistryBackupListing(ids, false, problems), page, pageCount);
    }

    private string PathFor(Guid id) => Path.Combine(directory,
        id.ToString("D") + RegistryBackupRecord.FileExtension);
}
