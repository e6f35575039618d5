using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Shortcuts;
using SystemDoctor.Windows.Cleanup;
using SystemDoctor.Windows.Services;

namespace SystemDoctor.Windows.Shortcuts;

/// <summary>Reads a shell link: its target path and the identity stamp of the .lnk file.</summary>
public interface IShortcutLinkReader
{
    (string Target, FileStamp Stamp) Read(string path);
}

/// <summary>Resolves .lnk files through the shell's IShellLinkW / IPersistFile and probes targets.</summary>
public sealed class ShortcutInspector : IShortcutLinkReader
{
    /// <summary>
    /// Buffer capacity in characters for GetPath; it covers the longest extended-length Windows
    /// path.
    /// </summary>
    const int MaxPath = 32768;
    /// <summary>
    /// STGM_READ, so the link file is loaded read-only.
    /// </summary>
    const int StgmRead = 0;

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    // Only the first slot of IShellLinkW is called; the later slots are not declared.
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        /// <summary>
        /// findData is passed as a null pointer, so no find data is filled in.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int length, nint findData, uint flags);
    }

    /// <summary>The scan roots: the user's and all users' Start Menu and Desktop, and the pinned taskbar items.</summary>
    public static IReadOnlyList<ShortcutRoot> Roots() =>
    [
        new("StartMenu", Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), true),
        new("CommonStartMenu", Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), WindowsServiceBackend.IsAdministrator),
        new("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), true),
        new("CommonDesktop", Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), WindowsServiceBackend.IsAdministrator),
        new("TaskBar", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"), true),
    ];

    public (string Target, FileStamp Stamp) Read(string path)
    {
        FileStamp stamp;
        // The stamp comes from its own handle, which is closed before the shell loads the same
        // file.
        using (var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            stamp = NativeFileAccess.Inspect(handle, path);
        var link = new ShellLink();
        try
        {
            ((IPersistFile)link).Load(path, StgmRead);
            var target = new StringBuilder(MaxPath);
            ((IShellLinkW)link).GetPath(target, target.Capacity, 0, 0);
            return (target.ToString(), stamp);
        }
        finally
        {
            // Releases the COM object now instead of leaving it to finalization.
            Marshal.ReleaseComObject(link);
        }
    }

    /// <summary>Whether a target path exists on a local volume; network, relative and unready paths are not judged.</summary>
    public static ShortcutTargetState ProbeTarget(string path)
    {
        try
        {
            // Blank, relative and UNC (\\) paths are never judged missing, so they are never
            // offered for removal.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
                return ShortcutTargetState.NetworkOrUnknown;
            var drive = new DriveInfo(Path.GetPathRoot(path)!);
            if (drive.DriveType == DriveType.Network) return ShortcutTargetState.NetworkOrUnknown;
            // A drive that is not ready, such as an empty removable drive, counts as Unavailable
            // rather than missing.
            if (!drive.IsReady) return ShortcutTargetState.Unavailable;
            return File.Exists(path) || Directory.Exists(path) ? ShortcutTargetState.Present : ShortcutTargetState.MissingLocal;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Errors here also give Unavailable, so an unreadable target is never treated as gone.
            return ShortcutTargetState.Unavailable;
        }
    }

}
