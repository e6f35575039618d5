namespace SystemDoctor.Windows.Maintenance;

using SystemDoctor.Core.Maintenance;

/// <summary>Records by id, one JSON file each, in one job's folder under the app's data folder; a read-only storage only lists and reads.</summary>
public sealed partial class MaintenanceStorage(string directory, bool readOnly) : IMaintenanceStorage
{
    /// <summary>
    /// Records are at most 4 MiB. A listing returns at most 200 ids per page.
    /// </summary>
    const int MaximumFileBytes = 4 * 1024 * 1024, PageSize = 200;
    const string Extension = ".json";

    public void Write(Guid id, byte[] bytes, bool replace)
    {
        if (readOnly) throw new UnauthorizedAccessException("This maintenance history is read-only here.");
        if (bytes.Length is 0 or > MaximumFileBytes) throw new IOException("Maintenance record is outside safe size limits.");
        var path = PathFor(id);
        Directory.CreateDirectory(directory);
        // Bytes go to a uniquely named temporary file beside the record and are flushed to disk
        // before the move. A reader therefore never sees a partly written record.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            // Without replace an existing record is never overwritten.
            File.Move(temporary, path, replace);
        }
        finally
        {
            // Removes the temporary file if writing or moving failed, for example when the record
            // exists and replace is false. After a successful move it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public byte[] Read(Guid id)
    {
        using var stream = new FileStream(PathFor(id), FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before the buffer is allocated.
        if (stream.Length > MaximumFileBytes) throw new IOException("Maintenance record is too large.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    public (IReadOnlyList<Guid>, bool) List(CancellationToken token)
    {
        var files = Sorted(token);
        // The flag is true when more files exist than fit on the first page.
        return (Ids(files.Take(PageSize), [], token), files.Length > PageSize);
    }

    // Newest first; a folder not yet created holds no records. Pages (IRecycleBinStoragePaging) are PageSize files of this order.
    string[] Sorted(CancellationToken token) => !Directory.Exists(directory) ? [] :
        Directory.EnumerateFiles(directory, "*" + Extension, SearchOption.TopDirectoryOnly)
            .Select(path => { token.ThrowIfCancellationRequested(); return path; })
            .OrderByDescending(File.GetLastWriteTimeUtc).ThenBy(Path.GetFileName, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Files not named by a "D" format GUID are skipped with a warning naming the file.
    /// </summary>
    static Guid[] Ids(IEnumerable<string> files, List<string> warnings, CancellationToken token)
    {
        var ids = new List<Guid>();
        foreach (var path in files)
        {
            token.ThrowIfCancellationRequested();
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out var id)) ids.Add(id);
            else warnings.Add("Unrecognized record skipped: " + Path.GetFileName(path));
        }
        return ids.ToArray();
    }

    string PathFor(Guid id)
    {
        if (id == Guid.Empty) throw new IOException("Maintenance record id is empty.");
        // "D" format matches what Ids parses back.
        return Path.Combine(directory, id.ToString("D") + Extension);
    }
}
