/*
 * Pure path and age predicates that the cleanup engine and the file-access checks use to decide
 * whether a path is eligible. Each one returns false for relative paths, UNC paths, or paths with
 * a colon after the drive.
 */
using System.IO; namespace SystemDoctor.Core.Cleanup;
public static partial class CleanupPolicy
{
    /// <summary>
    /// Both timestamps must be at or before now and at least the minimum age old. With a minimum of
    /// 7, a file written 8 days ago but created 3 days ago fails.
    /// </summary>
    public static bool IsOldEnough(FileStamp stamp, int minimumAgeDays, DateTime nowUtc) =>
        minimumAgeDays >= 0 && stamp.Length >= 0 &&
        stamp.LastWriteUtc <= nowUtc && stamp.CreatedUtc <= nowUtc && stamp.LastWriteUtc <= nowUtc.AddDays(-minimumAgeDays) &&
        stamp.CreatedUtc <= nowUtc.AddDays(-minimumAgeDays);
    /// <summary>
    /// This is strictly a descendant test: the root itself is excluded by the length check. The
    /// appended separator keeps C:\Temp from matching C:\Temp2\x.
    /// </summary>
    public static bool IsWithin(string path, string root)
    {
        if (!IsLocalAbsolute(path) || !IsLocalAbsolute(root)) return false;
        var parent = Path.GetFullPath(root);
        if (!Path.EndsInDirectorySeparator(parent)) parent += Path.DirectorySeparatorChar;
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return full.Length > parent.Length && full.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A path is excluded when it equals or lies under any exclusion. Exclusions that are not local
    /// absolute paths are ignored.
    /// </summary>
    public static bool IsExcluded(string path, IEnumerable<string> exclusions) =>
        exclusions.Any(e => IsLocalAbsolute(e) && IsLocalAbsolute(path) && (IsWithin(path, e) ||
            string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(e)), StringComparison.OrdinalIgnoreCase)));
    static bool IsLocalAbsolute(string path) => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\", StringComparison.Ordinal) && path.IndexOf(':', 2) < 0;
}
