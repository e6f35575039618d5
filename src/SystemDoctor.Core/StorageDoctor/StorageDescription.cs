namespace SystemDoctor.Core.StorageDoctor;

/// Exclusive owner: bounded storage inventory result and explicit coverage state.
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
    public bool IsPartial => State != default;
}

/// Exclusive owner: immutable byte-ranked directory/file inventory entry.
public sealed record StorageEntry(string Path, long Bytes);
public sealed record StorageIssue(string Path, string Reason);

/// <summary>
/// Exclusive owner: one immutable progress observation with optional detail.
/// </summary>
public sealed record StorageProgress(long FileCount, long ObservedBytes, string? CurrentPath);
