/*
 * Builds the current user's Recycle Bin maintenance from a native backend and a journal stored
 * under local application data, and defines the journal's write and read entry points. Reports are
 * stored as JSON keyed by their id. A replacing write must keep the stored report's start time and
 * planned count.
 */
using System.Text.Json;
using SystemDoctor.Core.Maintenance;
using SystemDoctor.Core.RecycleBin;
using SystemDoctor.Windows.Maintenance;

namespace SystemDoctor.Windows.RecycleBin;

public static class NativeRecycleBinMaintenance
{
    public static IRecycleBinMaintenance CreateCurrentUser()
        => new RecycleBinMaintenance(
            new NativeRecycleBinBackend(),
            new RecycleBinJournal(new MaintenanceStorage(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SystemDoctor", "RecycleBinRecovery"), false)));
}

public sealed partial class RecycleBinJournal : IRecycleBinJournal, IRecycleBinJournalPaging
{
    private readonly IMaintenanceStorage storage;

    public RecycleBinJournal(IMaintenanceStorage storage) => this.storage = storage;

    public void Write(RecycleBinReport report, bool replace)
    {
        // Rejects an empty id or more than 10,000 planned entries; 10,000 passes, 10,001 throws.
        if (report.Id == Guid.Empty || report.Planned.Count > 10_000)
            throw new IOException("Invalid Recycle Bin report.");
        if (replace)
        {
            // A stored JSON null deserializes to null and throws here.
            var existing = JsonSerializer.Deserialize<RecycleBinReport>(storage.Read(report.Id))
                ?? throw new IOException("Cannot update Recycle Bin report.");
            if (existing.StartedUtc != report.StartedUtc || existing.Planned.Count != report.Planned.Count)
                throw new IOException("Cannot change Recycle Bin report identity.");
        }
        storage.Write(report.Id, JsonSerializer.SerializeToUtf8Bytes(report), replace);
    }

    /// <summary>
    /// Returns only the entries from ReadPage called with 0.
    /// </summary>
    public IReadOnlyList<RecycleBinReport> Read(CancellationToken token) => ReadPage(0, token).Entries;

    /// <summary>
    /// Any exception type not listed returns false.
    /// </summary>
    private static bool IsReadFailure(Exception e) => e is IOException or JsonException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or NotSupportedException;
}
