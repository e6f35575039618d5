/*
 * Contracts for emptying the recycle bin in steps. A scan yields candidates, a plan is prepared
 * from the caller's selection, and execution requires explicit irreversible consent. Reports are
 * written to a journal and read back either whole or one page at a time, through separate
 * maintenance, journal and storage paging interfaces.
 */
namespace SystemDoctor.Core.RecycleBin;

public interface IRecycleBinBackend
{
    RecycleBinScan Scan(IReadOnlyList<string> exclusions, CancellationToken token);
    RecycleBinOutcome RemoveUnchanged(RecycleBinCandidate candidate, Func<bool> finalAuthority);
}

public interface IRecycleBinHistoryPaging
{
    Task<RecycleBinHistoryPage> ReadHistoryPageAsync(int page, CancellationToken token = default);
}

public interface IRecycleBinJournal
{
    void Write(RecycleBinReport report, bool replace);
    IReadOnlyList<RecycleBinReport> Read(CancellationToken token);
}

public interface IRecycleBinJournalPaging
{
    RecycleBinHistoryPage ReadPage(int page, CancellationToken token);
}

public interface IRecycleBinMaintenance
{
    Task<RecycleBinScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default);
    RecycleBinPlan Prepare(RecycleBinScan scan, IReadOnlyList<RecycleBinCandidate> selected);
    /// <summary>
    /// Exclusions arrive as a function, so execution can fetch them while it runs instead of
    /// receiving a fixed list.
    /// </summary>
    Task<RecycleBinReport> ExecuteAsync(
        RecycleBinPlan plan,
        bool irreversibleConsent,
        Func<IReadOnlyList<string>> liveExclusions,
        CancellationToken token = default);
    Task<IReadOnlyList<RecycleBinReport>> ReadHistoryAsync(CancellationToken token = default);
}

public interface IRecycleBinStoragePaging
{
    RecycleBinHistoryListing ListPage(int page, CancellationToken token);
}

public enum RecycleBinOutcomeState
{
    Kept,
    Removed,
    PairPartial,
    NotPerformed
}
