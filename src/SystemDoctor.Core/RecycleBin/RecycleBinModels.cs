/*
 * Immutable records carry recycle-bin data between steps. A scan returns candidates with warnings
 * and a finish time. A plan groups candidates under an id and creation time. Outcomes record a
 * result per original path. Reports and history pages gather planned items and outcomes.
 */
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.RecycleBin;

public sealed record RecycleBinPlan(
    Guid Id,
    DateTime CreatedUtc,
    IReadOnlyList<RecycleBinCandidate> Items);

public sealed record RecycleBinOutcome(
    string OriginalPath,
    RecycleBinOutcomeState State,
    long Bytes,
    string? Message);

/// <summary>
/// FinishedUtc is nullable, so a report can exist before its run ends. State here is a plain
/// string, unlike the enum on each outcome.
/// </summary>
public sealed record RecycleBinReport(
    Guid Id,
    DateTime StartedUtc,
    DateTime? FinishedUtc,
    string State,
    IReadOnlyList<RecycleBinCandidate> Planned,
    IReadOnlyList<RecycleBinOutcome> Outcomes,
    string? Note);

public sealed record RecycleBinHistoryPage(
    IReadOnlyList<RecycleBinReport> Entries,
    IReadOnlyList<string> Warnings,
    int Page,
    int PageCount);

/// <summary>
/// Holds only report ids, where RecycleBinHistoryPage holds whole reports.
/// </summary>
public sealed record RecycleBinHistoryListing(
    IReadOnlyList<Guid> Ids,
    IReadOnlyList<string> Warnings,
    int Page,
    int PageCount);

public sealed record RecycleBinScan(
    IReadOnlyList<RecycleBinCandidate> Items,
    IReadOnlyList<string> Warnings,
    DateTime FinishedUtc);

/// <summary>
/// Pairs a metadata file and a data file with a stamp for each and the metadata's SHA-256 digest in
/// hex.
/// </summary>
public sealed record RecycleBinCandidate(
    string Directory,
    string MetadataPath,
    string DataPath,
    RecycleBinMetadata Metadata,
    FileStamp MetadataStamp,
    FileStamp DataStamp,
    string MetadataSha256Hex);
