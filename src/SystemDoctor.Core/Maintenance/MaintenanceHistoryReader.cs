/*
 * Saves maintenance run records as JSON in storage keyed by record id and loads them back, doing
 * the storage work on a thread-pool task. Reading turns an unreadable record into a warning
 * instead of failing the whole read.
 */
using System.Text.Json;

namespace SystemDoctor.Core.Maintenance;

public sealed record MaintenanceHistoryRead(IReadOnlyList<MaintenanceRecord> Entries, IReadOnlyList<string> Warnings, bool Truncated);

/// <summary>Maintenance records as JSON, one per run, in an <see cref="IMaintenanceStorage"/>.</summary>
public sealed class MaintenanceHistory(IMaintenanceStorage storage, string profileId) : IMaintenanceHistory
{
    public string ProfileId => profileId;

    public Task WriteAsync(MaintenanceRecord record, bool replace, CancellationToken token) =>
        Task.Run(() => storage.Write(record.Id, JsonSerializer.SerializeToUtf8Bytes(record), replace), token);

    public Task<MaintenanceHistoryRead> ReadAsync(CancellationToken token) => Task.Run(() =>
    {
        var (ids, truncated) = storage.List(token);
        var entries = new List<MaintenanceRecord>();
        var warnings = new List<string>();
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // A stored JSON null deserializes to null; throwing JsonException sends it to the
                // same warning path as malformed data.
                entries.Add(JsonSerializer.Deserialize<MaintenanceRecord>(storage.Read(id)) ?? throw new JsonException());
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                warnings.Add($"{id}: {e.Message}");
            }
        }
        // Newest run comes first, and the truncated flag from List passes through unchanged.
        return new MaintenanceHistoryRead(entries.OrderByDescending(e => e.StartedUtc).ToArray(), warnings, truncated);
    }, token);
}
