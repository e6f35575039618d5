namespace SystemDoctor.Windows.Maintenance;

using SystemDoctor.Core.RecycleBin;

public sealed partial class MaintenanceStorage : IRecycleBinStoragePaging
{
    public RecycleBinHistoryListing ListPage(int page, CancellationToken token)
    {
        var files = Sorted(token);
        // Ceiling division with at least one page: 0 files gives 1 page, 401 files give 3. A page
        // past the end is clamped to the last one.
        var count = Math.Max(1, (files.Length + PageSize - 1) / PageSize);
        page = Math.Min(page, count - 1);
        var warnings = new List<string>();
        return new(Ids(files.Skip(page * PageSize).Take(PageSize), warnings, token), warnings, page, count);
    }
}
