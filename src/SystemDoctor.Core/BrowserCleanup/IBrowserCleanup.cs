/*
 * Contract for scanning browser cleanup items and cleaning a collection the caller has selected
 * from them.
 */
namespace SystemDoctor.Core.BrowserCleanup;

public interface IBrowserCleanup
{
    IReadOnlyList<BrowserCleanupItem> Scan();
    BrowserCleanupResult Clean(IReadOnlyCollection<BrowserCleanupItem> selected);
}
