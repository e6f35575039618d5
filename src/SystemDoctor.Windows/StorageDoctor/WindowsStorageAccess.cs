using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.StorageDoctor;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SystemDoctor.Windows.StorageDoctor;

/// File-system reads for the storage inventory; a directory is held open without delete sharing while it is read,
/// so it cannot be renamed or replaced underneath the walk.
public sealed class WindowsStorageAccess : IStorageAccess
{
    /// <summary>
    /// The share mode allows read and write but not delete, which is what keeps the directory from
    /// being renamed or replaced. BackupSemantics is required to open a directory. OpenReparsePoint
    /// opens a link itself rather than its target.
    /// </summary>
    const uint ListDirectory = 0x1, ShareReadWrite = 0x3, OpenExisting = 3, BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle OpenDirectory(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);

    public IDisposable LockDirectory(string path)
    {
        string full = Path.GetFullPath(path);
        // Paths starting with \\ (UNC or already prefixed) are left as they are; only local paths
        // of 248 characters or more get the \\?\ prefix.
        if (full.Length >= 248 && !full.StartsWith(@"\\", StringComparison.Ordinal)) full = @"\\?\" + full; // beyond MAX_PATH as .NET opens it
        var handle = OpenDirectory(full, ListDirectory, ShareReadWrite, 0, OpenExisting, BackupSemantics | OpenReparsePoint, 0);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        // Disposing the returned handle releases the lock; the caller owns it.
        return handle;
    }

    public IEnumerable<string> Enumerate(string path) => Directory.EnumerateFileSystemEntries(path);
    public FileAttributes Attributes(string path) => File.GetAttributes(path);
    public long FileLength(string path) => new FileInfo(path).Length;
}
