/*
 * Contracts for record-level browser cleanup scoped to one browser profile and its root folder,
 * plus an extension that cleans several items in one call.
 */
namespace SystemDoctor.Core.BrowserCleanup;

public interface IBrowserRecordCleanup
{
    IReadOnlyList<BrowserCleanupItem> Scan(string browser, string profile, string profileRoot);
    BrowserCleanupResult Clean(BrowserCleanupItem item);
}

public interface IBrowserRecordBatchCleanup : IBrowserRecordCleanup
{
    BrowserCleanupResult Clean(IReadOnlyList<BrowserCleanupItem> items);
}
