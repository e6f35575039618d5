using System.ComponentModel;
using SystemDoctor.Core.FileTools;
using SystemDoctor.Windows.FileTools;

namespace SystemDoctor.Windows.TempFileCleanup;

/// <summary>One file directly in a probed folder; the snapshot is null when the file cannot be opened to be moved.</summary>
public sealed record TempFile(string Path, long Size, bool Available, DateTime Modified, FileSnapshot? Snapshot);

/// <summary>A probed folder: unavailable when it cannot be listed; a missing folder holds no files.</summary>
public sealed record TempFileProbe(bool Available, string? Status, IReadOnlyList<TempFile> Files);

public static class TempFileCollector
{
    /// <summary>
    /// Read, write and delete sharing, so probing never blocks another program using or removing
    /// the file.
    /// </summary>
    const uint ShareAll = 7;

    /// <summary>The plain files directly in <paramref name="root"/> (no folders, links or reparse points), each as File tools inspects it before a move.</summary>
    public static TempFileProbe Probe(string root, CancellationToken token)
    {
        var folder = new DirectoryInfo(root);
        // A folder that does not exist is reported as available and empty, not as an error.
        if (!folder.Exists) return new(true, null, []);
        // A linked folder is never followed; it is reported as unavailable.
        if ((folder.Attributes & FileAttributes.ReparsePoint) != 0) return new(false, "The folder is a link.", []);
        FileInfo[] found;
        try { found = folder.GetFiles(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(false, e.Message, []); }
        var files = new List<TempFile>();
        // Files that are reparse points are skipped entirely, not listed as unavailable.
        foreach (var file in found.Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0))
        {
            token.ThrowIfCancellationRequested();
            FileSnapshot? snapshot = null;
            try
            {
                // Audit access is requested only when elevated, since Inspect is told the same.
                using var handle = FileAccessNative.Open(file.FullName, FileAccessNative.Read | (FileAccessSecurity.Elevated ? FileAccessNative.Audit : 0), ShareAll);
                snapshot = FileAccessNative.Inspect(handle, file.FullName, FileAccessSecurity.Elevated);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception) { }
            files.Add(new(file.FullName, file.Length, snapshot is not null, file.LastWriteTimeUtc, snapshot));
        }
        return new(true, null, files);
    }
}
