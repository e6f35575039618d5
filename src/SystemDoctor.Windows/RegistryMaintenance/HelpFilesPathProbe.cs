using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using SystemDoctor.Windows.Cleanup;

namespace SystemDoctor.Windows.RegistryMaintenance;

public enum HelpFilesPathClassification { Regular, Missing, Malformed, WrongRoot, NotRegular, HardLinked, Failed }

/// <summary>Classifies a local file path by opening it without following links: a regular file has one link and is reached through ordinary directories.</summary>
public static class HelpFilesPathProbe
{
    /// <summary>
    /// ReadAttributes is the only access requested, so the probe never asks to read or change file
    /// data; sharing all modes keeps it from blocking other users of the file.
    /// </summary>
    const uint ReadAttributes = 0x80, ShareAll = 7;

    [DllImport("kernel32.dll", EntryPoint = "GetSystemWindowsDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetSystemWindowsDirectory(StringBuilder buffer, uint size);

    /// <summary>The machine's Windows directory (not a per-session one).</summary>
    public static string SystemWindowsDirectory()
    {
        // 260 characters fits a usual Windows directory; a longer one gets one retry at the size
        // the first call reports.
        var buffer = new StringBuilder(260);
        var length = GetSystemWindowsDirectory(buffer, (uint)buffer.Capacity);
        if (length > buffer.Capacity) { buffer.EnsureCapacity((int)length); length = GetSystemWindowsDirectory(buffer, (uint)buffer.Capacity); }
        // Zero means the call failed; a length still above capacity means the directory grew
        // between the two calls.
        if (length == 0 || length > buffer.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error());
        return buffer.ToString();
    }

    public static HelpFilesPathClassification Probe(string path)
    {
        // Only a path already in canonical full form is probed: GetFullPath must return it
        // unchanged, so a path with ".." or a trailing dot is Malformed rather than resolved.
        if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(path) || Path.GetFullPath(path) != path) return HelpFilesPathClassification.Malformed;
        // UNC and device paths are not on a local volume root.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return HelpFilesPathClassification.WrongRoot;
        try
        {
            // The parents are pinned before the file is opened and stay pinned until the probe
            // returns.
            using var pins = NativeFileAccess.PinParents(Path.GetPathRoot(path), Path.GetDirectoryName(path), false);
            using var handle = NativeFileAccess.Open(path, ReadAttributes, ShareAll);
            var stamp = NativeFileAccess.Inspect(handle, path);
            // A directory or device is NotRegular even when it has a single link.
            if ((File.GetAttributes(handle) & (FileAttributes.Directory | FileAttributes.Device)) != 0) return HelpFilesPathClassification.NotRegular;
            return stamp.Links == 1 ? HelpFilesPathClassification.Regular : HelpFilesPathClassification.HardLinked;
        }
        catch (Exception e) when (e is DirectoryNotFoundException or FileNotFoundException) { return HelpFilesPathClassification.Missing; }
        // A reparse point on the way, or a path that resolves somewhere else.
        catch (IOException) { return HelpFilesPathClassification.WrongRoot; }
        catch (Exception e) when (e is UnauthorizedAccessException or Win32Exception) { return HelpFilesPathClassification.Failed; }
    }
}
