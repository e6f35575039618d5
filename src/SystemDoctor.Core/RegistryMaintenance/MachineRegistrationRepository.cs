using System.Text.Json.Serialization;

namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>
/// Stores schema-1 machine registration records. Every write is read back and its checksum compared
/// before the record is returned.
/// </summary>
public sealed class MachineRegistrationRepository
{
    private readonly IRegistryBackupStorage _storage;

    public MachineRegistrationRepository(IRegistryBackupStorage storage)
    {
        _storage = storage;
    }

    public MachineRegistrationRecord Create(string profile, MachineRegistrationSnapshot original)
    {
        var record = new MachineRegistrationRecord(
            Schema: 1,
            Id: Guid.NewGuid(),
            Profile: profile,
            Machine: Environment.MachineName,
            CreatedUtc: DateTime.UtcNow,
            Original: original.Freeze(),
            State: RegistryBackupState.Prepared,
            Message: string.Empty,
            Checksum: string.Empty);
        // Create always writes with replace: false. Only Update replaces an existing id.
        _storage.Write(record.Id, Serialize(record), replace: false);
        var readBack = Read(record.Id);
        // The stored checksum is the hash of the record with an empty Checksum, as Serialize
        // computes it. Read has already checked the file against itself; this check compares it
        // with the record meant to be written.
        if (readBack.Checksum != RegistryHash.Of(record with { Checksum = string.Empty }))
        {
            throw new IOException("Registration backup checksum failed verification.");
        }
        return readBack;
    }

    /// <summary>Every listed record that verifies, as backup rows; the others become warnings.</summary>
    public RegistryBackupRead Read(CancellationToken token)
    {
        var listing = _storage.List(token);
        var warnings = listing.Warnings.ToList();
        // A truncated listing is reported as a warning, not a failure.
        if (listing.Truncated) warnings.Add("Only the newest registration backups are listed.");
        var entries = new List<RegistryBackupRecord>();
        foreach (var id in listing.Ids)
        {
            token.ThrowIfCancellationRequested();
            // Only the exception kinds in RegistryErrors.Expected become per-record warnings.
            // Cancellation and any other error stop the whole read.
            try { entries.Add(Read(id).Project()); }
            catch (Exception exception) when (RegistryErrors.Expected(exception)) { warnings.Add($"Registration backup {id} was skipped: {exception.Message}"); }
        }
        // Entries are returned newest first.
        return new RegistryBackupRead([.. entries.OrderByDescending(r => r.CreatedUtc)], warnings);
    }

    public MachineRegistrationRecord Read(Guid id)
    {
        using var opened = OpenVerified(id);
        // Original is frozen before the using block disposes the lease.
        return opened.Record with { Original = opened.Record.Original.Freeze() };
    }

    /// <summary>
    /// The caller must dispose the result to release the read lease. On any failure here the lease
    /// is released before rethrowing.
    /// </summary>
    public VerifiedMachineRegistrationRecord OpenVerified(Guid id)
    {
        var lease = _storage.AcquireRead(id);
        try
        {
        // The limit is 512 KiB (524,288 bytes), the same one Serialize enforces.
        if (lease.Content.Length > 512 * 1024)
        {
            throw new IOException("Registration backup is too large.");
        }
        MachineRegistrationRecord record;
        try
        {
            record = System.Text.Json.JsonSerializer.Deserialize<MachineRegistrationRecord>(lease.Content)
                ?? throw new IOException("Registration backup is empty.");
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new IOException("Registration backup is malformed.", exception);
        }
        Validate(record);
        // The embedded id must equal the requested id, so a valid record stored under another id
        // is rejected.
        if (record.Id != id || record.Checksum != RegistryHash.Of(record with { Checksum = string.Empty }))
        {
            throw new IOException("Registration backup checksum is invalid.");
        }
        return new VerifiedMachineRegistrationRecord(record, lease);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Optimistic concurrency: the update fails unless the stored checksum still equals the one the
    /// caller last saw.
    /// </summary>
    public MachineRegistrationRecord Update(MachineRegistrationRecord expected, RegistryBackupState state, string message)
    {
        var current = Read(expected.Id);
        if (current.Checksum != expected.Checksum)
        {
            throw new IOException("Registration backup changed concurrently.");
        }
        var updated = current with { State = state, Message = message };
        _storage.Write(updated.Id, Serialize(updated), replace: true);
        var readBack = Read(updated.Id);
        if (readBack.Checksum != RegistryHash.Of(updated with { Checksum = string.Empty }))
        {
            throw new IOException("Registration backup checksum failed verification.");
        }
        return readBack;
    }

    public static byte[] Serialize(MachineRegistrationRecord record)
    {
        Validate(record);
        var withChecksum = record with { Checksum = RegistryHash.Of(record with { Checksum = string.Empty }) };
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(withChecksum);
        return bytes.Length <= 512 * 1024
            ? bytes
            : throw new IOException("Registration backup is too large.");
    }

    private static void Validate(MachineRegistrationRecord record)
    {
        // CreatedUtc may be at most one minute later than now. Profile and Machine allow 1 to 128
        // characters, and Message allows up to 10,000.
        if (record.Schema != 1 || record.Id == Guid.Empty
            || string.IsNullOrWhiteSpace(record.Profile) || record.Profile.Length > 128
            || string.IsNullOrWhiteSpace(record.Machine) || record.Machine.Length > 128
            || !Enum.IsDefined(record.State) || record.CreatedUtc > DateTime.UtcNow.AddMinutes(1)
            || record.Message is null || record.Message.Length > 10000)
        {
            throw new IOException("Registration backup is invalid.");
        }

        MachineRegistrationPolicy.ValidateSnapshot(record.Original, requireComplete: true);
    }
}

/// <summary>
/// Keeps the storage read lease alive until disposal.
/// </summary>
public sealed class VerifiedMachineRegistrationRecord : IDisposable
{
    private readonly IRegistryBackupLease _lease;

    public VerifiedMachineRegistrationRecord(MachineRegistrationRecord record, IRegistryBackupLease lease)
    {
        _lease = lease;
        Record = record;
    }

    public MachineRegistrationRecord Record { get; }

    public void Dispose()
    {
        _lease.Dispose();
    }
}
