/*
 * Finds cleanup candidates and deletes them through Win32 handles, so that what gets deleted is
 * the same object that was scanned. Enumerate lists matching files under a root, and Capture
 * records a stamp for each. DeleteUnchanged later pins every directory from the root down to the
 * file, opens the file without sharing, compares its stamp with the scan and only then marks it
 * for deletion. Every inspection goes through Query, which reads the handle's final path and
 * rejects an object reached by a different path.
 */
namespace SystemDoctor.Windows.Cleanup;

using System.ComponentModel;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Maintenance;

/// <summary>Handle-based file access: a file is deleted only through the handle whose identity matched the scan.</summary>
public sealed class NativeFileAccess : ICleanupFileAccess, IMaintenanceFileAccess
{
    /// <summary>
    /// Win32 access rights, share modes and CreateFile flags; ShareAll allows read, write and
    /// delete sharing together.
    /// </summary>
    const uint ListDirectory = 1, ReadAttributes = 0x80, Delete = 0x10000, ShareRead = 1, ShareWrite = 2, ShareAll = 7;
    const uint OpenExisting = 3, BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;
    const uint AttributeDirectory = 0x10, AttributeReparsePoint = 0x400;
    /// <summary>
    /// PathCapacity covers the longest path the Unicode file APIs accept, 32,767 characters plus
    /// the terminator.
    /// </summary>
    const int FileRenameInfo = 3, FileDispositionInfo = 4, PathCapacity = 32768;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info i);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandle(SafeFileHandle h, StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle h, int kind, nint info, uint size);

    /// <summary>
    /// Laid out as BY_HANDLE_FILE_INFORMATION, so the field order must not change.
    /// </summary>
    struct Info
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    /// <summary>Directory handles, from a root down to a directory, held without delete sharing so none can be renamed or replaced.</summary>
    public sealed class Pins(List<SafeFileHandle> handles) : IDisposable
    {
        public void Dispose()
        {
            // Closes the leaf first, in reverse of the order the handles were opened.
            for (var i = handles.Count - 1; i >= 0; i--) handles[i].Dispose();
        }
    }

    public IEnumerable<string> Enumerate(CleanupRoot root, CancellationToken cancellationToken)
    {
        // Reparse points are skipped so links are never followed into other trees, and
        // inaccessible folders throw instead of being passed over.
        var options = new EnumerationOptions { RecurseSubdirectories = root.Recurse, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false, MatchType = MatchType.Simple, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var path in Directory.EnumerateFiles(root.Path, root.Pattern, options))
        {
            // Checked once per file, so a cancel takes effect at the next path; the iterator
            // starts listing only when it is first iterated.
            cancellationToken.ThrowIfCancellationRequested();
            yield return path;
        }
    }

    public FileStamp Capture(CleanupRoot root, string path)
    {
        // Full sharing lets the stamp be read even while another program has the file open.
        using var handle = Open(path, ReadAttributes, ShareAll);
        return Inspect(handle, path);
    }

    public FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate) => DeleteUnchanged(root, candidate, () => true);

    public FileRemoval DeleteUnchanged(CleanupRoot root, CleanupCandidate candidate, Func<bool> authorizeFinalDeletion)
    {
        try
        {
            // With reparse points refused, every folder on the way stays pinned and cannot be
            // swapped for a link until the file is gone.
            using var pins = PinParents(root.Path, Path.GetDirectoryName(candidate.Path), false);
            // No sharing: a file another program holds open is left alone.
            using var handle = Open(candidate.Path, Delete | ReadAttributes, 0);
            // Compared only after the exclusive open, so nothing can change the file between this
            // check and the deletion.
            if (Inspect(handle, candidate.Path) != candidate.Stamp) return new(RemovalState.Skipped, "File changed after the scan.");
            // The callback is the last gate, after all file checks; a refusal is reported as
            // Failed, not Skipped.
            if (!authorizeFinalDeletion()) return new(RemovalState.Failed, "Deletion is no longer authorized.");
            // The file disappears when this handle, the only one open, is disposed at the end of
            // the block.
            MarkForDeletion(handle);
            return new(RemovalState.Deleted, "Deleted.");
        }
        catch (DirectoryNotFoundException) { return new(RemovalState.Skipped, "File no longer exists."); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { return new(RemovalState.Failed, e.Message); }
    }

    /// <summary>Opens an existing file or directory without following a final reparse point; a missing one raises DirectoryNotFoundException.</summary>
    public static SafeFileHandle Open(string path, uint access, uint share)
    {
        // BackupSemantics lets directories be opened as well, and OpenReparsePoint opens a link
        // itself instead of its target.
        var handle = CreateFile(path, access, share, 0, OpenExisting, BackupSemantics | OpenReparsePoint, 0);
        if (!handle.IsInvalid) return handle;
        var error = Marshal.GetLastWin32Error();
        handle.Dispose();
        // Win32 errors 2 and 3 (file or path not found) become DirectoryNotFoundException, which
        // callers treat as a missing item; 5 is access denied.
        throw error switch
        {
            2 or 3 => new DirectoryNotFoundException($"'{path}' does not exist."),
            5 => new UnauthorizedAccessException($"Access to '{path}' is denied."),
            _ => new Win32Exception(error),
        };
    }

    /// <summary>Pins root and every directory below it down to path; each must be an ordinary directory at its own path.</summary>
    public static Pins PinParents(string? root, string? path, bool allowReparsePoints)
    {
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) throw new IOException("Directory path is empty.");
        var current = Path.GetFullPath(root);
        var relative = Path.GetRelativePath(current, Path.GetFullPath(path));
        // A path equal to the root leaves nothing to split, so only the root is pinned.
        if (relative == ".") relative = "";
        else if (!CleanupPolicy.IsWithin(Path.GetFullPath(path), current)) throw new IOException("Directory is outside its root.");
        var handles = new List<SafeFileHandle>();
        try
        {
            // The empty entry in front pins the root itself first; for root C:\A and path
            // C:\A\B\C, the pins are C:\A, C:\A\B and C:\A\B\C.
            foreach (var part in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Prepend(""))
            {
                current = part.Length == 0 ? current : Path.Combine(current, part);
                // Listing access makes the handle count in sharing checks, so no one can open the directory for delete or rename.
                var handle = Open(current, ListDirectory | ReadAttributes, ShareRead | ShareWrite);
                handles.Add(handle);
                var info = Query(handle, current);
                if ((info.Attributes & AttributeDirectory) == 0) throw new IOException($"'{current}' is not a directory.");
                if (!allowReparsePoints && (info.Attributes & AttributeReparsePoint) != 0) throw new IOException($"'{current}' is a reparse point.");
            }
            return new Pins(handles);
        }
        catch
        {
            // Handles already opened are closed before rethrowing, because no Pins object will own
            // them.
            for (var i = handles.Count - 1; i >= 0; i--) handles[i].Dispose();
            throw;
        }
    }

    /// <summary>Identity of the object behind handle, which must still be at path and must not be a reparse point.</summary>
    public static FileStamp Inspect(SafeFileHandle handle, string path)
    {
        var info = Query(handle, path);
        if ((info.Attributes & AttributeReparsePoint) != 0) throw new IOException($"'{path}' is a reparse point.");
        // The 64-bit file index and size are joined from their halves; for example, IndexHigh 1
        // and IndexLow 2 give 0x100000002.
        return new FileStamp(info.Volume, (ulong)info.IndexHigh << 32 | info.IndexLow, (long)info.SizeHigh << 32 | info.SizeLow,
            DateTime.FromFileTimeUtc(Time(info.Written)), DateTime.FromFileTimeUtc(Time(info.Created)), info.Links);
    }

    /// <summary>Renames the object behind handle (opened with delete access) to destination on the same volume.</summary>
    public static void Rename(SafeFileHandle handle, string destination, bool replace)
    {
        var name = Encoding.Unicode.GetBytes(Path.GetFullPath(destination) + "\0");
        // FILE_RENAME_INFO holds a flag at offset 0, a root-directory handle aligned to pointer
        // size, then a 32-bit name length and the name; on 64-bit, the length sits at 16 and the
        // name at 20.
        var nameOffset = 2 * IntPtr.Size + sizeof(uint);
        var size = nameOffset + name.Length;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            // Zeroed first, so the root-directory handle is null and the name is read as a full
            // path.
            Marshal.Copy(new byte[size], 0, buffer, size);
            Marshal.WriteByte(buffer, 0, replace ? (byte)1 : (byte)0);
            // The length is in bytes and leaves out the terminating null character.
            Marshal.WriteInt32(buffer, 2 * IntPtr.Size, name.Length - sizeof(char));
            Marshal.Copy(name, 0, buffer + nameOffset, name.Length);
            if (!SetFileInformationByHandle(handle, FileRenameInfo, buffer, (uint)size)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Marks the object behind handle (opened with delete access) for deletion when its last handle closes.</summary>
    public static void MarkForDeletion(SafeFileHandle handle)
    {
        var buffer = Marshal.AllocHGlobal(sizeof(uint));
        try
        {
            Marshal.WriteInt32(buffer, 1);
            // The size is 1 because FILE_DISPOSITION_INFO holds a single byte flag.
            if (!SetFileInformationByHandle(handle, FileDispositionInfo, buffer, 1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    static Info Query(SafeFileHandle handle, string path)
    {
        if (!GetFileInformationByHandle(handle, out var info)) throw new Win32Exception(Marshal.GetLastWin32Error());
        var text = new StringBuilder(PathCapacity);
        var length = GetFinalPathNameByHandle(handle, text, (uint)text.Capacity, 0);
        // A return at or above the capacity means the buffer was too small and gives the size
        // needed instead of a path.
        if (length == 0 || length >= text.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error());
        var actual = text.ToString();
        // Strips the \\?\ and \\?\UNC\ prefixes so the result compares with an ordinary path;
        // \\?\UNC\server\share becomes \\server\share.
        actual = actual.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + actual[8..] : actual.StartsWith(@"\\?\", StringComparison.Ordinal) ? actual[4..] : actual;
        // A mismatch means the handle reached its object through another path, such as a link in
        // an ancestor or a rename between the path check and the open.
        if (!string.Equals(Normalize(actual), Normalize(path), StringComparison.OrdinalIgnoreCase)) throw new IOException($"'{path}' changed while it was opened.");
        return info;
    }

    /// <summary>
    /// Trailing separators are trimmed so that C:\A\ and C:\A compare equal.
    /// </summary>
    static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// The low half is cast to uint so that a value with its top bit set is not sign-extended over
    /// the high half.
    /// </summary>
    static long Time(System.Runtime.InteropServices.ComTypes.FILETIME t) => (long)t.dwHighDateTime << 32 | (uint)t.dwLowDateTime;
}
