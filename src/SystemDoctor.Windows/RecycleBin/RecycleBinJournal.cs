/*
 * Reads one page of stored Recycle Bin reports; storage without paging lists every id as a single
 * page, and a report that fails to read or parse becomes a warning instead of ending the page.
 */
using System.Text.Json;
using SystemDoctor.Core.RecycleBin;

namespace SystemDoctor.Windows.RecycleBin;

public sealed partial class RecycleBinJournal
{
    public RecycleBinHistoryPage ReadPage(int page, CancellationToken token)
    {
        var listing = storage is IRecycleBinStoragePaging paging ? paging.ListPage(page, token) : new(storage.List(token).Item1, [], 0, 1);
        var warnings = listing.Warnings.ToList();
        var entries = new List<RecycleBinReport>();
        foreach (var id in listing.Ids)
        {
            token.ThrowIfCancellationRequested();
            // A JSON null is turned into an exception so it is reported like any unreadable
            // report.
            try { entries.Add(JsonSerializer.Deserialize<RecycleBinReport>(storage.Read(id)) ?? throw new JsonException("The report is empty.")); }
            catch (Exception e) when (IsReadFailure(e)) { warnings.Add($"Recycle Bin report {id} could not be read: {e.Message}"); }
        }
        return new(entries, warnings, listing.Page, listing.PageCount);
    }
}
