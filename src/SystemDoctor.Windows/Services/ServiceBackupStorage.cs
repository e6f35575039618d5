/*
 * Stores, reads and lists service backup records as GUID-named .json files in a folder that
 * Acquire creates with an admin-only security descriptor and checks through ServiceStorageSecurity
 * before each use. A write goes to a temporary file created with that descriptor and flushed to
 * disk, then moved onto the record's path, so a record appears whole or not at all. Reads check
 * the folder, the file path and the opened stream before any bytes are used.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Services;

namespace SystemDoctor.Windows.Services;

/// <summary>Stores service backups by id in an admin-only folder, %LOCALAPPDATA%\SystemDoctor\Services.</summary>
public sealed class ServiceBackupStorage : IServiceBackupStorage
{
    /// <summary>
    /// One cap of 512 KiB applies to both writing and reading a record; 183 is the already-exists
    /// error from CreateDirectoryW.
    /// </summary>
    private const int MaximumRecord = 512 * 1024, AlreadyExists = 183;
    private const uint GenericWrite = 0x40000000, CreateNew = 1, AttributeNormal = 0x80, WriteThrough = 0x80000000;

    [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateDirectory(string path, nint attributes);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint attributes, uint creation, uint flags, nint template);

    private readonly string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SystemDoctor", "Services");

    public void Write(Guid id, byte[] bytes, bool replace)
    {
        // The folder's descriptor grants write access only to SYSTEM and Administrators, so
        // writing needs admin rights.
        if (!WindowsServiceBackend.IsAdministrator) throw new UnauthorizedAccessException("Service backup storage requires administrator rights.");
        // An empty id or an oversized record is refused before the folder is touched.
        if (id == Guid.Empty || bytes.Length > MaximumRecord) throw new IOException("Service backup write is invalid.");
        Acquire(true);
        var path = PathFor(id);
        // When replacing, the existing record must already pass the security check before it is
        // overwritten.
        if (replace) ServiceStorageSecurity.ValidateFile(path);
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        // CreateNew with no sharing fails if the name exists; the file gets the admin-only
        // descriptor at creation, and write-through plus Flush(true) put the bytes on disk before
        // the move.
        using (var attributes = new ServiceStorageSecurity.Attributes())
        using (var handle = CreateFile(temporary, GenericWrite, 0, attributes.Pointer, CreateNew, AttributeNormal | WriteThrough, 0))
        {
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            using var stream = new FileStream(handle, FileAccess.Write);
            stream.Write(bytes);
            stream.Flush(true);
        }
        // Without replace the move fails if this id already has a record; on any move failure the
        // temporary file is deleted and the error rethrown.
        try { File.Move(temporary, path, replace); }
        catch { File.Delete(temporary); throw; }
        ServiceStorageSecurity.ValidateFile(path);
    }

    public byte[] Read(Guid id)
    {
        if (id == Guid.Empty) throw new IOException("Service backup id is invalid.");
        // Acquire(false) only validates; reading never creates the folder.
        Acquire(false);
        var path = PathFor(id);
        ServiceStorageSecurity.ValidateFile(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The open stream is checked too, covering a file swapped between the path check and the
        // open.
        ServiceStorageSecurity.ValidateFile(stream);
        if (stream.Length > MaximumRecord) throw new IOException("Service backup is too large.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    public ServiceStorageListing List(CancellationToken token)
    {
        if (!Directory.Exists(directory)) return new([], false, []);
        if (!WindowsServiceBackend.IsAdministrator) return new([], false, ["Saved service originals are shown to administrators: open the Services window as administrator."]);
        Acquire(false);
        // The newest 201 files by write time are taken: 200 are listed, and a 201st only sets the
        // flag that more exist.
        var files = Directory.EnumerateFiles(directory, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(201).ToArray();
        var ids = new List<Guid>();
        var problems = new List<string>();
        foreach (var path in files.Take(200))
        {
            token.ThrowIfCancellationRequested();
            // Only names in hyphenated "D" GUID form, as PathFor writes them, become ids; any
            // other name is reported and not returned.
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out var id)) ids.Add(id);
            else problems.Add("Unsafe backup id stopped: " + Path.GetFileName(path));
        }
        return new(ids, files.Length > 200, problems);
    }

    // The app's data folder belongs to the user; only the Services folder inside it is admin-only.
    private void Acquire(bool create)
    {
        if (create)
        {
            // The parent gets ordinary inherited access; an already existing Services folder is
            // accepted because it is validated next.
            Directory.CreateDirectory(Path.GetDirectoryName(directory)!);
            using var attributes = new ServiceStorageSecurity.Attributes();
            if (!CreateDirectory(directory, attributes.Pointer) && Marshal.GetLastWin32Error() is var error && error != AlreadyExists)
                throw new Win32Exception(error);
        }
        ServiceStorageSecurity.ValidateDirectory(directory);
    }

    private string PathFor(Guid id) => Path.Combine(directory, id.ToString("D") + ".json");
}
