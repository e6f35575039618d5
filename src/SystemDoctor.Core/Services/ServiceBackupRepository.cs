using System.Text.Json;

namespace SystemDoctor.Core.Services;

/// <summary>
/// Stores one JSON record per service backup, checksummed over the record with an empty Checksum
/// field.
/// </summary>
public sealed class ServiceBackupRepository
{
    private readonly IServiceBackupStorage storage;
    private const int MaximumRecord = 512 * 1024;
    public ServiceBackupRepository(IServiceBackupStorage storage) => this.storage = storage;
    public ServiceBackupRecord Create(string machineId, ServiceSnapshot original)
    {
        var record = new ServiceBackupRecord(Guid.NewGuid(), machineId, DateTime.UtcNow, original.Freeze(), ServiceBackupState.NotPerformed, null, null, "", 1);
        storage.Write(record.Id, Serialize(record), false);
        // Read back to confirm the stored bytes parse, validate and carry the expected checksum.
        var read = Read(record.Id);
        if (read.Checksum != ServiceFingerprints.Hash(record with { Checksum = "" }))
            throw new IOException("Service backup verification failed.");
        return read;
    }
    public ServiceBackupRecord Read(Guid id)
    {
        var bytes = storage.Read(id);
        // Size is checked before parsing, with the same 512 KiB limit Serialize enforces.
        if (bytes.Length > MaximumRecord) throw new IOException("Service backup is too large.");
        try
        {
            var record = JsonSerializer.Deserialize<ServiceBackupRecord>(bytes) ?? throw new JsonException("Empty backup");
            Validate(record);
            // The id is compared too, so a record stored under another id is rejected.
            if (record.Id != id || record.Checksum != ServiceFingerprints.Hash(record with { Checksum = "" }))
                throw new IOException("Service backup identity or checksum is invalid.");
            return record;
        }
        catch (JsonException ex) { throw new IOException("Service backup is invalid.", ex); }
    }
    public ServiceBackupRead ReadAll(CancellationToken token)
    {
        var listing = storage.List(token);
        var entries = new List<ServiceBackupRecord>();
        var warnings = new List<string>(listing.Warnings);
        if (listing.Truncated) warnings.Add("Only the newest service backups were read.");
        foreach (var id in listing.Ids)
        {
            token.ThrowIfCancellationRequested();
            // An unreadable record adds a warning and the remaining records are still read.
            try { entries.Add(Read(id)); }
            catch (Exception ex) when (ServiceErrors.Expected(ex)) { warnings.Add($"Service backup {id} could not be read: {ex.Message}"); }
        }
        return new(Array.AsReadOnly(entries.ToArray()), Array.AsReadOnly(warnings.ToArray()));
    }
    public ServiceBackupRecord Update(ServiceBackupRecord expected, ServiceBackupState state, ServiceSnapshot? observed, string message)
    {
        var current = Read(expected.Id);
        // The update fails if the record changed since the caller read it.
        if (current.Checksum != expected.Checksum) throw new IOException("Service backup changed before update.");
        var updated = current with { State = state, LastObserved = observed?.Freeze(), Message = message };
        storage.Write(current.Id, Serialize(updated), true);
        var read = Read(current.Id);
        if (read.Checksum != ServiceFingerprints.Hash(updated with { Checksum = "" }))
            throw new IOException("Service backup update verification failed.");
        return read;
    }
    public static byte[] Serialize(ServiceBackupRecord record)
    {
        Validate(record);
        // The hash is taken with Checksum empty, so it never depends on an earlier checksum.
        var signed = record with { Checksum = ServiceFingerprints.Hash(record with { Checksum = "" }) };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(signed, new JsonSerializerOptions { WriteIndented = true });
        if (bytes.Length > MaximumRecord) throw new IOException("Service backup is too large.");
        return bytes;
    }
    private static void Validate(ServiceBackupRecord record)
    {
        var o = record.Original;
        // Records dated more than a minute ahead are rejected, and only services the safety policy
        // allows to be disabled are accepted.
        if (record.Version != 1 || record.Id == Guid.Empty || string.IsNullOrWhiteSpace(record.MachineId) || record.MachineId.Length > 128 ||
            record.CreatedUtc > DateTime.UtcNow.AddMinutes(1) || !Enum.IsDefined(record.State) || o is null || string.IsNullOrWhiteSpace(o.Name) ||
            o.Name.Length > 256 || o.BinaryPath is null || o.Account is null || o.LoadOrderGroup is null || o.Dependencies is null ||
            o.ActiveDependents is null || o.InactiveDependencies is null || o.Dependencies.Count > 2000 || o.ActiveDependents.Count > 2000 ||
            o.InactiveDependencies.Count > 2000 || o.Dependencies.Any(string.IsNullOrWhiteSpace) || o.ActiveDependents.Any(string.IsNullOrWhiteSpace) ||
            o.InactiveDependencies.Any(string.IsNullOrWhiteSpace) || !ServiceSafetyPolicy.Evaluate(o).CanDisable)
            throw new IOException("Service backup is invalid.");
    }
}
