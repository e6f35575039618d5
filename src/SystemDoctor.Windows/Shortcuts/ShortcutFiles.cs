using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SystemDoctor.Windows.Shortcuts;

/// <summary>Small whole-file reads and atomic writes inside one directory (shortcut originals and backup records).</summary>
public static class ShortcutFiles
{
    const uint GenericWrite = 0x40000000, CreateNew = 1, FileAttributeNormal = 0x80, WriteThrough = 0x80000000;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint securityAttributes, uint disposition, uint flags, nint template);

    /// <summary>Writes data to a new file in directory and moves it over path; without replace an existing path is refused.</summary>
    public static void WriteAtomic(string directory, string path, byte[] data, bool replace, nint securityAttributes)
    {
        // The target must be a direct child of directory; the temporary file is built inside it.
        Within(directory, path);
        // The leading dot and .tmp suffix keep the temporary file out of *.json enumerations.
        var temporary = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Explicit security needs CreateFileW; without it the file takes the directory's inherited access.
            var handle = securityAttributes == 0
                ? File.OpenHandle(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, FileOptions.WriteThrough)
                : CreateFile(temporary, GenericWrite, 0, securityAttributes, CreateNew, FileAttributeNormal | WriteThrough, 0);
            // File.OpenHandle throws on failure itself. This check covers the CreateFileW branch.
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            using (var stream = new FileStream(handle, FileAccess.Write))
            {
                stream.Write(data);
                stream.Flush(true);
            }
            // Without replace, an existing path makes the move throw. The finally block then
            // removes the temporary file.
            File.Move(temporary, path, replace);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so only failures delete
            // anything.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Reads a file of at most maxBytes inside directory and keeps it open (others may only read; exclusive: nobody) until disposed.</summary>
    public static Lease Open(string directory, string path, bool exclusive, int maxBytes)
    {
        Within(directory, path);
        // The stream stays open in the Lease, so the share mode keeps writers out until disposal.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, exclusive ? FileShare.None : FileShare.Read);
        try
        {
            if (stream.Length > maxBytes) throw new IOException("The file is larger than expected: " + Path.GetFileName(path));
            var content = new byte[stream.Length];
            stream.ReadExactly(content);
            return new Lease(stream, content);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    static void Within(string directory, string path)
    {
        // Only direct children pass; files in subfolders are refused. The trailing separator is
        // trimmed so "dir\" matches "dir".
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)), StringComparison.OrdinalIgnoreCase))
            throw new IOException("The file is outside its directory: " + path);
    }

    public sealed class Lease(FileStream stream, byte[] content) : IDisposable
    {
        public byte[] Content { get; } = content;
        public void Dispose() => stream.Dispose();
    }
}
