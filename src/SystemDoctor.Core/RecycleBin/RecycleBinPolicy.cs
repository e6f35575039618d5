/*
 * Applies the shared cleanup exclusion check to a recycle-bin candidate.
 */
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.RecycleBin;

public static class RecycleBinPolicy
{
    public static bool IsExcluded(RecycleBinCandidate item, IEnumerable<string> exclusions)
    {
        // A match on any one of the three paths excludes the item.
        return CleanupPolicy.IsExcluded(item.Metadata.OriginalPath, exclusions) ||
               CleanupPolicy.IsExcluded(item.MetadataPath, exclusions) ||
               CleanupPolicy.IsExcluded(item.DataPath, exclusions);
    }
}
