/*
 * Opens, identifies, validates and deletes files and directories through handles, using Win32 and
 * ntdll calls. Opening, pinning, renaming and marking for deletion are handed to NativeFileAccess.
 * Inspect turns an open handle into a FileSnapshot, but only after confirming that the handle's
 * final path still equals the expected path. Same compares two snapshots, so callers can tell
 * whether an object changed between steps. DeleteEmptyChecked chains these checks in a fixed
 * order: re-inspect against an earlier snapshot, check directory metadata, check for alternate
 * data streams, and only then delete.
 */
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.FileTools;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using SystemDoctor.Windows.Cleanup;

namespace SystemDoctor.Windows.FileTools;

internal static class FileAccessNative
{
    /// <summary>
    /// Access masks accepted by Open; Read is the default rights value when a caller passes none.
    /// </summary>
    internal const uint Read = 131200, Delete = 65536,
        WriteAttributes = 256, WriteDac = 262144,
        Audit = 16777216;

    const uint ReadAttributes = 0x80;
    const uint ShareRead = 1, ShareAll = 7;
    const uint FileAttributeDirectory = 0x10;
    /// <summary>
    /// Bit mask of attributes that Inspect refuses; any one of these bits being set rejects the
    /// handle.
    /// </summary>
    const uint UnsafeAttributes = 0x005C1404;
    /// <summary>
    /// Size in characters of the buffers for GetFinalPathNameByHandle; a reported length at or
    /// beyond this size is treated as failure.
    /// </summary>
    const int PathCapacity = 32768;
    const int FileEaInformation = 7, FileAlternateNameInformation = 21, FileCaseSensitiveInformation = 71;
    const uint FsctlGetObjectId = 0x0009009C;
    /// <summary>
    /// Status codes that mean "absent" rather than "failed": no object id, and no alternate name.
    /// </summary>
    const int StatusObjectIdNotFound = unchecked((int)0xC00002F0);
    const int StatusObjectNameNotFound = unchecked((int)0xC0000034);
    const int FileBasicInfo = 0;
    const int ErrorHandleEof = 38;

    [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationFile")]
    static extern int NtQueryInformationFile(SafeFileHandle h, out IoStatus status, byte[] buffer, uint length, int kind);

    [DllImport("ntdll.dll", EntryPoint = "NtFsControlFile")]
    static extern int NtFsControlFile(SafeFileHandle h, nint evt, nint apc, nint context, out IoStatus status, uint code, nint input, uint inputLength, byte[] output, uint outputLength);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle h, out Info i);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandle(SafeFileHandle h, StringBuilder path, uint length, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    static extern bool SetFileInformationByHandle(SafeFileHandle h, int kind, ref BasicInfo b, uint size);

    [DllImport("kernel32.dll", EntryPoint = "FindFirstStreamW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint FindFirstStream(string path, int level, out StreamInfo stream, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "FindNextStreamW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool FindNextStream(nint h, out StreamInfo stream);

    [DllImport("kernel32.dll", EntryPoint = "FindClose")]
    static extern bool FindClose(nint h);

    internal static void EnsureOrdinaryDirectory(SafeFileHandle h)
    {
        // Reads a 4-byte information class and requires the kernel to report exactly 4 bytes
        // written in IoStatus.Information; otherwise it throws.
        uint Query(int kind)
        {
            var bytes = new byte[sizeof(uint)];
            var result = NtQueryInformationFile(h, out var info, bytes, (uint)bytes.Length, kind);
            if (result < 0 || info.Information.ToUInt64() != sizeof(uint))
                throw new IOException($"directory validation failed with status {result}");
            return BitConverter.ToUInt32(bytes);
        }
        var eaSize = Query(FileEaInformation);
        var caseSensitivity = Query(FileCaseSensitiveInformation);
        // A successful object-id query means the directory has one; not-found means it has none;
        // any other failure throws.
        var objectId = new byte[64];
        var code = NtFsControlFile(h, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out var status, FsctlGetObjectId, IntPtr.Zero, 0, objectId, (uint)objectId.Length);
        var hasObjectId = code >= 0;
        if (code < 0 && code != StatusObjectIdNotFound)
            throw new IOException($"directory reparse write-protection validation failed with status {code}");
        // The alternate-name record is a 4-byte byte length followed by the UTF-16 name.
        var nameInfo = new byte[2048];
        code = NtQueryInformationFile(h, out status, nameInfo, (uint)nameInfo.Length, FileAlternateNameInformation);
        var hasAlternateName = false;
        if (code >= 0)
        {
            var nameLength = BitConverter.ToUInt32(nameInfo);
            // The length must fit in the remaining 2044 bytes and be even; for example, 2046 or 5
            // is rejected.
            if (nameLength > nameInfo.Length - sizeof(uint) || nameLength % sizeof(char) != 0) throw new IOException("directory name record has invalid size");
            var actual = Encoding.Unicode.GetString(nameInfo, sizeof(uint), (int)nameLength);
            var finalPath = new StringBuilder(PathCapacity);
            var finalLength = GetFinalPathNameByHandle(h, finalPath, (uint)finalPath.Capacity, 0);
            if (finalLength == 0 || finalLength >= finalPath.Capacity) throw new IOException("directory final path validation failed");
            // An alternate name counts only when it is non-empty and differs, ignoring case, from
            // the last segment of the final path, so a short name equal to the long name counts as
            // none.
            hasAlternateName = nameLength > 0 && !string.Equals(actual, Path.GetFileName(finalPath.ToString()),
                StringComparison.OrdinalIgnoreCase);
        }
        else if (code != StatusObjectNameNotFound)
            throw new IOException($"directory identity validation failed with status {code}");
        // The collected facts go to the policy, which decides whether the directory is acceptable.
        FileAccessPolicy.ValidateDirectoryMetadata(caseSensitivity, eaSize, hasObjectId, hasAlternateName);
    }

    internal static SafeFileHandle Open(string path, uint rights = Read, uint sharing = ShareRead)
    {
        return NativeFileAccess.Open(path, rights, sharing);
    }

    internal static IDisposable Pin(string directory)
    {
        // Pins every level from the path's root down to the directory itself.
        return NativeFileAccess.PinParents(Path.GetPathRoot(directory), directory, false);
    }

    internal static void Move(SafeFileHandle handle, string destination)
    {
        NativeFileAccess.Rename(handle, destination, false);
    }

    internal static void DeleteEmpty(SafeFileHandle handle)
    {
        NativeFileAccess.MarkForDeletion(handle);
    }

    /// <summary>
    /// The snapshot is taken with the same FullSecurity setting as before, so Same compares
    /// security captured at the same depth. Identity is checked first, then metadata, then streams,
    /// and deletion comes last.
    /// </summary>
    internal static void DeleteEmptyChecked(SafeFileHandle handle, string path, FileSnapshot before)
    {
        if (!Same(Inspect(handle, path, before.FullSecurity), before)) throw new IOException("profile directory changed");
        EnsureOrdinaryDirectory(handle);
        EnsureNoDirectoryStreams(path);
        DeleteEmpty(handle);
    }

    /// <summary>
    /// Only DirectoryNotFoundException maps to false; every other exception from Open propagates.
    /// </summary>
    internal static bool Exists(string path)
    {
        try
        {
            using (Open(path, ReadAttributes, ShareAll)) return true;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Field order mirrors BY_HANDLE_FILE_INFORMATION and must stay unchanged for marshalling.
    /// </summary>
    private struct Info
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }

    internal static FileSnapshot Inspect(SafeFileHandle h, string expected, bool full = false)
    {
        if (!GetFileInformationByHandle(h, out var a)) throw new Win32Exception(Marshal.GetLastWin32Error());
        var text = new StringBuilder(PathCapacity);
        var size = GetFinalPathNameByHandle(h, text, (uint)text.Capacity, 0);
        if (size == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (size >= text.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error());
        var actual = text.ToString();
        // Strips the "\\?\" prefix so the path compares with ordinary paths; for example,
        // \\?\C:\Data becomes C:\Data.
        if (actual.StartsWith("\\\\?\\", StringComparison.Ordinal)) actual = actual[4..];
        if (!string.Equals(FileAccessPolicy.Normalize(actual), FileAccessPolicy.Normalize(expected), StringComparison.OrdinalIgnoreCase)) throw new IOException("opened file changed");
        if ((a.Attributes & UnsafeAttributes) != 0) throw new IOException("directory is a reparse point");
        var directory = (a.Attributes & FileAttributeDirectory) != 0;
        // Non-directories must have exactly one hard link, so zero links and several links are
        // both rejected.
        if (!directory && a.Links != 1) throw new IOException("file has no links");
        // The high and low halves are joined into 64 bits; for example, IndexHigh 1 and IndexLow 2
        // give 0x1_0000_0002. The size is joined the same way.
        return new(new(a.Volume, (ulong)a.IndexHigh << 32 | a.IndexLow),
            directory, a.Attributes, a.Links, (long)a.SizeHigh << 32 | a.SizeLow,
            Time(a.Created), Time(a.Accessed), Time(a.Written),
            FileAccessSecurity.Capture(h, full), full);
    }

    /// <summary>
    /// Access time is ignored, and length is compared only for non-directories.
    /// </summary>
    internal static bool Same(FileSnapshot a, FileSnapshot b)
    {
        return a.Identity == b.Identity && a.IsDirectory == b.IsDirectory && a.Attributes == b.Attributes && a.Links == b.Links && (a.IsDirectory || a.Length == b.Length) && a.Created == b.Created && a.Written == b.Written && a.Security == b.Security;
    }

    internal static void SetBasicInfo(SafeFileHandle h, FileSnapshot s)
    {
        // Writes the snapshot's times and attributes back to the handle; Changed is left zero.
        var basic = new BasicInfo { Created = s.Created, Accessed = s.Accessed, Written = s.Written, Attributes = s.Attributes };
        if(!SetFileInformationByHandle(h, FileBasicInfo, ref basic, (uint)Marshal.SizeOf<BasicInfo>()))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Layout follows the basic-information class passed as FileBasicInfo, with the field order
    /// fixed.
    /// </summary>
    private struct BasicInfo
    {
        public long Created;
        public long Accessed;
        public long Written;
        public long Changed;
        public uint Attributes;
    }

    /// <summary>
    /// Accepts only volumes that are ready, fixed and formatted NTFS.
    /// </summary>
    internal static void CheckVolume(string path)
    {
        var drive = new DriveInfo(Path.GetPathRoot(path)!);
        if (!drive.IsReady || drive.DriveType != DriveType.Fixed || !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
            throw new IOException("file transaction volume is unsupported");
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StreamInfo
    {
        public long Size;
        /// <summary>
        /// A fixed 296-character inline name, matching the find-stream data layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
        public string Name;
    }

    private struct IoStatus
    {
        public IntPtr Status;
        public UIntPtr Information;
    }

    internal static void EnsureNoDirectoryStreams(string path)
    {
        // Handle-EOF on the first call means there are no streams at all, and the method returns
        // without error.
        var handle = FindFirstStream(path, 0, out var stream, 0);
        if (handle == -1)
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorHandleEof) return;
            throw new Win32Exception(error);
        }
        try
        {
            // Every stream, including the first, must be the default data stream; the loop stops
            // when FindNextStream returns false.
            do
            {
                if (stream.Name != NativeMethods.DefaultDataStream) throw new IOException("refusing directory with alternate data streams");
            } while (FindNextStream(handle, out stream));
            // Ending the loop is an error unless the last error is handle-EOF; the find handle is
            // closed in the finally block either way.
            if (Marshal.GetLastWin32Error() != ErrorHandleEof) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            FindClose(handle);
        }
    }

    static long Time(System.Runtime.InteropServices.ComTypes.FILETIME t)
    {
        // The low word is cast to uint so a negative int does not sign-extend; for example, high 1
        // and low -1 give 0x1_FFFFFFFF.
        return (long)t.dwHighDateTime << 32 | (uint)t.dwLowDateTime;
    }

    internal static FileIdentity Parent(string path)
    {
        // Opens the containing directory with full sharing and returns its identity after the
        // usual path check.
        var parent = Path.GetDirectoryName(path)!;
        using var handle = Open(parent, Read, ShareAll);
        return Inspect(handle, parent).Identity;
    }
}
