/*
 * Stores firewall exports and firewall journals in a "firewall" folder under the common
 * application data directory. Every file operation starts with Acquire, which pins the parent of
 * the root folder, then pins and validates the root and firewall directories, optionally creating
 * them with service storage security. Those pins stay held until the operation or the lease it
 * returns is disposed. Writes and journal opens require administrator rights. Leases bundle an
 * open file with its pins and release the file before the pins.
 */
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.FileTools;
using SystemDoctor.Core.FirewallMaintenance;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.Cleanup;
using SystemDoctor.Windows.FileTools;
using SystemDoctor.Windows.Services;
using SystemDoctor.Windows.Shortcuts;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SystemDoctor.Windows.FirewallMaintenance;

public sealed class FirewallStorage : IRegistryBackupStorage, IFirewallJournalStorage
{
    /// <summary>
    /// Upper bound, in bytes, for an export; Write and AcquireRead both enforce it.
    /// </summary>
    const int MaximumFileBytes = 1024 * 1024;
    const int ErrorAlreadyExists = 183;
    const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    const uint OpenAlways = 4;
    const uint OpenReparsePoint = 0x00200000, AttributeNormal = 0x80;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle OpenJournal(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateDirectory(string path, nint security);

    readonly string root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SystemDoctor");

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SystemDoctor");
    public static string BackupDirectory => Path.Combine(Root, "firewall");
    string DirectoryPath => BackupDirectory;

    /// <summary>
    /// Directories are handled parent first: root before the firewall folder, since each created
    /// directory needs its parent. An already-existing directory is accepted.
    /// </summary>
    IDisposable Acquire(bool create)
    {
        var pins = new List<IDisposable>();
        try
        {
            pins.Add(NativeFileAccess.PinParents(Path.GetDirectoryName(root)!, Path.GetDirectoryName(root)!, false));
            foreach (var path in new[] { root, DirectoryPath })
            {
                if (create)
                {
                    using var security = new ServiceStorageSecurity.Attributes();
                    if (!CreateDirectory(path, security.Pointer))
                    {
                        var error = Marshal.GetLastWin32Error();
                        if (error != ErrorAlreadyExists) throw new Win32Exception(error);
                    }
                }
                pins.Add(NativeFileAccess.PinParents(path, path, false));
                ServiceStorageSecurity.ValidateDirectory(path);
            }
            return new Pins(pins);
        }
        catch
        {
            // On failure, the pins taken so far are released newest first before rethrowing.
            foreach (var pin in pins.AsEnumerable().Reverse()) pin.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Rejects the empty GUID. The file name is the GUID in "D" format plus the extension, the same
    /// format List parses back.
    /// </summary>
    string PathFor(Guid id)
    {
        if (id == Guid.Empty) throw new IOException("firewall journal identifier is empty");
        return Path.Combine(DirectoryPath, id.ToString() + FirewallMaintenancePath.Extension);
    }

    public void Write(Guid id, byte[] bytes, bool replace)
    {
        if (!WindowsServiceBackend.IsAdministrator) throw new UnauthorizedAccessException("administrator rights are required to store firewall exports");
        // Accepts 1 to 1,048,576 bytes; empty input is refused.
        if (bytes.Length is 0 or > MaximumFileBytes) throw new IOException("firewall export is outside safe size limits");
        using var pins = Acquire(true);
        using var security = new ServiceStorageSecurity.Attributes();
        var path = PathFor(id);
        // When replacing, the existing file is validated before the write, and the result is
        // validated again afterwards.
        if (replace) ServiceStorageSecurity.ValidateFile(path);
        ShortcutFiles.WriteAtomic(DirectoryPath, path, bytes, replace, security.Pointer);
        ServiceStorageSecurity.ValidateFile(path);
    }

    public byte[] Read(Guid id)
    {
        using var lease = AcquireRead(id);
        return lease.Content;
    }

    public IDisposable AcquireJournal(Guid id)
    {
        if (!WindowsServiceBackend.IsAdministrator) throw new UnauthorizedAccessException("administrator rights are required to open the firewall journal");
        // Called only for its empty-identifier check; the journal path itself is built below.
        PathFor(id);
        var pins = Acquire(true);
        SafeFileHandle? handle = null;
        FileStream? stream = null;
        try
        {
            var path = Path.Combine(DirectoryPath, id + FirewallMaintenancePath.JournalSuffix);
            using var security = new ServiceStorageSecurity.Attributes();
            // OpenAlways creates the journal when it is absent. Share mode 0 excludes other
            // openers while the lease is held, and the reparse-point flag opens a link itself
            // rather than its target.
            handle = OpenJournal(path, GenericRead | GenericWrite, 0,
                security.Pointer, OpenAlways, OpenReparsePoint | AttributeNormal, IntPtr.Zero);
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "firewall journal must exist");
            var metadata = NativeFileAccess.Inspect(handle, path);
            // The journal must have a single link and a length of zero.
            if (metadata.Links != 1 || metadata.Length != 0) throw new IOException("firewall journal must contain no data");
            stream = new FileStream(handle, FileAccess.ReadWrite);
            if (!ServiceStorageSecurity.IsTrusted(new RawSecurityDescriptor(stream.GetAccessControl().GetSecurityDescriptorBinaryForm(), 0)))
                throw new UnauthorizedAccessException("firewall journal has untrusted security");
            return new JournalLease(stream, pins);
        }
        catch
        {
            // Disposes the stream, handle and pins in reverse order of acquisition; after success,
            // the lease owns the stream and pins instead.
            stream?.Dispose();
            handle?.Dispose();
            pins.Dispose();
            throw;
        }
    }

    public IRegistryBackupLease AcquireRead(Guid id)
    {
        // Reading does not create the directories.
        var pins = Acquire(false);
        ShortcutFiles.Lease? lease = null;
        try
        {
            var path = PathFor(id);
            ServiceStorageSecurity.ValidateFile(path);
            lease = ShortcutFiles.Open(DirectoryPath, path, false, MaximumFileBytes);
            return new OriginalLease(lease, pins);
        }
        catch
        {
            lease?.Dispose();
            pins.Dispose();
            throw;
        }
    }

    public RegistryBackupListing List(CancellationToken token)
    {
        // A missing folder yields an empty listing without pinning anything.
        if (!Directory.Exists(DirectoryPath)) return new RegistryBackupListing([], false, []);
        using var pins = Acquire(false);
        var loaded = new List<Guid>();
        var invalid = new List<string>();
        foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*" + FirewallMaintenancePath.Extension, SearchOption.TopDirectoryOnly)
            .Select(file => { token.ThrowIfCancellationRequested(); return file; })
            .OrderByDescending(static file => File.GetLastWriteTimeUtc(file)).ThenBy(static file => file, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out var id)) loaded.Add(id);
            else invalid.Add("unrecognized firewall export");
        }
        return new RegistryBackupListing(loaded, false, invalid);
    }

    sealed class Pins(List<IDisposable> pins) : IDisposable
    {
        public void Dispose()
        {
            // Releases pins in reverse order of acquisition, child before parent.
            foreach (var pin in pins.AsEnumerable().Reverse()) pin.Dispose();
        }
    }

    sealed class OriginalLease(ShortcutFiles.Lease lease, IDisposable pins) : IRegistryBackupLease
    {
        public byte[] Content => lease.Content;
        public void Dispose()
        {
            lease.Dispose();
            pins.Dispose();
        }
    }

    sealed class JournalLease(FileStream stream, IDisposable pins) : IDisposable
    {
        /// <summary>
        /// The journal stream is closed before the directory pins are released.
        /// </summary>
        public void Dispose()
        {
            stream.Dispose();
            pins.Dispose();
        }
    }
}
