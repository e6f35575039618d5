namespace SystemDoctor.Core.StorageDoctor;

/// Bounded storage inventory result and explicit coverage state.
public sealed record StorageScanResult(
    StorageScanState State,
    long ObservedBytes,
    long FileCount,
    long KeptCount,
    IReadOnlyList<StorageEntry> TopFiles,
    IReadOnlyList<StorageEntry> TopFolders,
    IReadOnlyList<StorageIssue> Issues,
    long IssueCount)
{
    /// <summary>
    /// True for every State except the enum's default value, so Completed must stay the default
    /// member.
    /// </summary>
    public bool IsPartial => State != default;
}

/// Immutable byte-ranked directory/file inventory entry.
public sealed record StorageEntry(string Path, long Bytes);
/// <summary>
/// One failed path and the exception message recorded for it.
/// </summary>
public sealed record StorageIssue(string Path, string Reason);

/// <summary>
/// One immutable progress observation with optional detail.
/// </summary>
public sealed record StorageProgress(long FileCount, long ObservedBytes, string? CurrentPath);
