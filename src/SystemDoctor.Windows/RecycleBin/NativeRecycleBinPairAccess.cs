using System.Security.Cryptography;
using SystemDoctor.Core.RecycleBin;
using SystemDoctor.Windows.Cleanup;

namespace SystemDoctor.Windows.RecycleBin;

internal static partial class NativeRecycleBinPairAccess
{
    /// <summary>The <c>$R</c> data file that belongs to a <c>$I</c> metadata file directly inside directory.</summary>
    public static string DataPath(string directory, string metadataPath)
    {
        var name = Path.GetFileName(metadataPath);
        if (name.Length <= 2 || !name.StartsWith("$I", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetDirectoryName(Path.GetFullPath(metadataPath)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Not a Recycle Bin metadata file: " + metadataPath);
        return Path.Combine(directory, "$R" + name[2..]);
    }

    /// <summary>Deletes the pair through the handles that proved it unchanged since the scan: data first, then its $I entry.</summary>
    public static RecycleBinOutcome RemoveUnchanged(RecycleBinCandidate candidate, Func<bool> finalAuthority)
    {
        var path = candidate.Metadata.OriginalPath;
        // The stored data path must equal the one derived from the metadata name, so a candidate
        // cannot point at another file.
        if (!string.Equals(DataPath(candidate.Directory, candidate.MetadataPath), candidate.DataPath, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Recycle Bin data does not belong to its $I file.");
        using var pinned = NativeFileAccess.PinParents(candidate.Directory, candidate.Directory, false);
        var metadata = Metadata(candidate.MetadataPath);
        using (metadata.Stream)
        {
            using var data = Data(candidate.DataPath, out var dataStamp);
            if (metadata.Stamp != candidate.MetadataStamp || dataStamp != candidate.DataStamp ||
                Convert.ToHexString(SHA256.HashData(metadata.Data)) != candidate.MetadataSha256Hex)
                return new(path, RecycleBinOutcomeState.Kept, 0, "Changed since the scan; left in the Recycle Bin.");
            // Authority is asked only after every check has passed, just before anything is
            // deleted.
            if (!finalAuthority()) return new(path, RecycleBinOutcomeState.Kept, 0, "Deletion is no longer authorized; left in the Recycle Bin.");
            NativeFileAccess.MarkForDeletion(data);
            // The data is already marked when this fails, so the result is PairPartial and still
            // counts the size.
            try { NativeFileAccess.MarkForDeletion(metadata.Stream.SafeFileHandle); }
            catch (Exception e) when (NativeRecycleBinBackend.IsExpected(e))
            {
                return new(path, RecycleBinOutcomeState.PairPartial, candidate.Metadata.Size, "Data removed, but its $I entry remains: " + e.Message);
            }
            return new(path, RecycleBinOutcomeState.Removed, candidate.Metadata.Size, "Permanently removed.");
        }
    }
}
