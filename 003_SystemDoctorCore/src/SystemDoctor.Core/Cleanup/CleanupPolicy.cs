using System.IO; namespace SystemDoctor.Core.Cleanup;
public static partial class CleanupPolicy
{
    public static bool IsOldEnough(FileStamp stamp, int minimumAgeDays, DateTime nowUtc) =>
        minimumAgeDays >= 0 && stamp.Length >= 0 &&
        stamp.LastWriteUtc <= nowUtc && stamp.CreatedUtc <= nowUtc && stamp.LastWriteUtc <= nowUtc.AddDays(-minimumAgeDays) &&
        stamp.CreatedUtc <= nowUtc.AddDays(-minimumAgeDays);
    static bool IsLocalAbsolute(string path) => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\", StringComparison.Ordinal) && path.IndexOf(':', 2) < 0;
}
