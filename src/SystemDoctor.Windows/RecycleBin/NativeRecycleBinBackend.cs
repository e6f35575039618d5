using Microsoft.Win32.SafeHandles;
using System.Buffers.Binary;
using System.Security.Cryptography;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RecycleBin;
using SystemDoctor.Windows.Cleanup;
using SystemDoctor.Windows.Maintenance;

namespace SystemDoctor.Windows.RecycleBin;

public sealed class NativeRecycleBinBackend : IRecycleBinBackend
{
    private const int MaximumPairs = 10_000;

    private static string CurrentSid()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? throw new UnauthorizedAccessException("Current user is unknown.");
    }

    private static bool Supported(DriveInfo drive)
        => drive.DriveType == DriveType.Fixed && drive.IsReady && drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase);

    private static void ValidateCurrentUserDirectory(string directory)
    {
        var full = Path.GetFullPath(directory);
        var drive = new DriveInfo(Path.GetPathRoot(full)!);
        if (Supported(drive))
        {
            var owned = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin", CurrentSid());
            if (string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(owned), StringComparison.OrdinalIgnoreCase))
                return;
        }
        throw new UnauthorizedAccessException("Recycle Bin directory is not the current fixed-NTFS user's native bin.");
    }

    public RecycleBinScan Scan(IReadOnlyList<string> exclusions, CancellationToken token)
    {
        var items = new List<RecycleBinCandidate>();
        var warnings = new List<string>();
        var sid = CurrentSid();
        var options = new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false, MatchType = MatchType.Simple, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var drive in DriveInfo.GetDrives())
        {
            token.ThrowIfCancellationRequested();
            string directory;
            string[] files;
            try
            {
                if (!Supported(drive)) continue;
                directory = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin", sid);
                if (!Directory.Exists(directory)) continue;
                ValidateCurrentUserDirectory(directory);
                files = Directory.EnumerateFiles(directory, "$I*", options).Take(MaximumPairs + 1).ToArray();
            }
            catch (Exception e) when (IsExpected(e)) { warnings.Add(drive.Name + ": " + e.Message); continue; }
            foreach (var metadataPath in files)
            {
                token.ThrowIfCancellationRequested();
                if (items.Count == MaximumPairs) { warnings.Add($"Only the first {MaximumPairs} Recycle Bin items are listed."); return new(items, warnings, DateTime.UtcNow); }
                try
                {
                    var candidate = NativeRecycleBinPairAccess.Capture(directory, metadataPath);
                    if (!RecycleBinPolicy.IsExcluded(candidate, exclusions)) items.Add(candidate);
                }
                catch (Exception e) when (IsExpected(e)) { warnings.Add(Path.GetFileName(metadataPath) + ": " + e.Message); }
            }
        }
        return new(items, warnings, DateTime.UtcNow);
    }

    public RecycleBinOutcome RemoveUnchanged(RecycleBinCandidate candidate, Func<bool> finalAuthority)
    {
        try
        {
            ValidateCurrentUserDirectory(candidate.Directory);
            return NativeRecycleBinPairAccess.RemoveUnchanged(candidate, finalAuthority);
        }
        catch (Exception e) when (IsExpected(e)) { return new(candidate.Metadata.OriginalPath, RecycleBinOutcomeState.Kept, 0, e.Message); }
    }

    internal static bool IsExpected(Exception e) => e is UnauthorizedAccessException or IOException or System.ComponentModel.Win32Exception or ArgumentException or NotSupportedException or InvalidDataException;
}

internal static partial class NativeRecycleBinPairAccess
{
    private static (FileStream Stream, FileStamp Stamp, byte[] Data) Metadata(string path)
    {
        var file = NativeFileAccess.Open(path, 0x80010080, 0);
        FileStream? stream = null;
        try
        {
            var stamp = NativeFileAccess.Inspect(file, path);
            if (stamp.Links != 1 || stamp.Length < 28 || stamp.Length > 0x1001C)
                throw new IOException("Invalid Recycle Bin metadata.");
            stream = new FileStream(file, FileAccess.Read);
            var data = new byte[(int)stamp.Length];
            stream.ReadExactly(data);
            return (stream, stamp, data);
        }
        catch { if (stream == null) file.Dispose(); else stream.Dispose(); throw; }
    }

    private static SafeFileHandle Data(string path, out FileStamp stamp)
    {
        var handle = NativeFileAccess.Open(path, 0x10080, 0);
        try { stamp = NativeFileAccess.Inspect(handle, path); if (stamp.Links != 1) throw new IOException("Recycle Bin data is hard-linked."); return handle; }
        catch { handle.Dispose(); throw; }
    }

    public static RecycleBinCandidate Capture(string directory, string metadataPath)
    {
        var dataPath = DataPath(directory, metadataPath);
        using var pinned = NativeFileAccess.PinParents(directory, directory, false);
        var metadata = Metadata(metadataPath);
        using (metadata.Stream)
        {
            using var dataHandle = Data(dataPath, out var dataStamp);
            var payload = RecycleBinMetadata.Parse(metadata.Data);
            if (payload.Size != dataStamp.Length) throw new IOException("Recycle Bin data size does not match $I.");
            return new(directory, metadataPath, dataPath, payload, metadata.Stamp, dataStamp, Convert.ToHexString(SHA256.HashData(metadata.Data)));
        }
    }
}
