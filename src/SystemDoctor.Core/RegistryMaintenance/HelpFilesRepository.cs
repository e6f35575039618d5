/*
 * Stores HelpFiles transaction records as checksummed JSON through the injected storage and reads
 * them back only after size, validation and checksum checks. Create and Update write a record,
 * then re-read it through OpenVerified to confirm the stored bytes carry the expected checksum.
 * OpenVerified keeps a read lease open until the returned wrapper is disposed.
 */
using System.Text.Json; 
 
namespace SystemDoctor.Core.RegistryMaintenance; 
/// <summary>Owns durable HelpFiles transaction records and their lease lifetime.</summary> 
public sealed class HelpFilesRepository 
{  
    private readonly IRegistryBackupStorage storage; 
    public HelpFilesRepository(IRegistryBackupStorage storage) => this.storage = storage; 
    public HelpFilesRecord Create(string profile, HelpFilesSnapshot original) 
    { 
        // New records start at schema 1 in the Prepared state with an empty Checksum, which
        // Serialize fills in.
        var record = new HelpFilesRecord(1, Guid.NewGuid(), profile, Environment.MachineName, DateTime.UtcNow, original.Freeze(), RegistryBackupState.Prepared, HelpFilesPolicy.PolicyVersion, string.Empty); 
        storage.Write(record.Id, Serialize(record), true); 
        // The expected hash is taken over the record with Checksum emptied, matching how Serialize
        // signs it.
        var read = Read(record.Id); if (read.Checksum != RegistryHash.Of(record with { Checksum = string.Empty })) throw new IOException("HelpFiles record integrity check failed."); return read; 
    } 
    /// <summary>Every listed record that verifies, as backup rows; the others become warnings.</summary> 
    public RegistryBackupRead Read(CancellationToken token) { var listing = storage.List(token); var warnings = listing.Warnings.ToList(); if (listing.Truncated) warnings.Add("Only the newest HelpFiles records are listed."); var entries = new List<RegistryBackupRecord>(); foreach (var id in listing.Ids) { token.ThrowIfCancellationRequested(); try { entries.Add(Read(id).Project()); } catch (Exception ex) when (RegistryErrors.Expected(ex)) { warnings.Add($"HelpFiles record {id} was skipped: {ex.Message}"); } } return new RegistryBackupRead([.. entries.OrderByDescending(r => r.CreatedUtc)], warnings); } 
    /// <summary>
    /// The lease is released before returning, so the record is no longer guarded by it.
    /// </summary>
    public HelpFilesRecord Read(Guid id) { using var verified = OpenVerified(id); return verified.Record with { Original = verified.Record.Original.Freeze() }; } 

    /// <summary>
    /// The 512 KiB cap applies before parsing, and Validate runs before the hash check. A record
    /// stored under another Id fails. On any throw the lease is disposed, so callers only own it on
    /// success. Update is optimistic: a checksum differing from the caller's copy means another
    /// write happened in between.
    /// </summary>
    public VerifiedHelpFilesRecord OpenVerified(Guid id) { var lease = storage.AcquireRead(id); try { if (lease.Content.Length > 512 * 1024) throw new IOException("HelpFiles record too large."); HelpFilesRecord r; try { r = JsonSerializer.Deserialize<HelpFilesRecord>(lease.Content) ?? throw new IOException("HelpFiles record empty."); } catch (JsonException ex) { throw new IOException("HelpFiles record is corrupt.", ex); } Validate(r); if (r.Id != id || r.Checksum != RegistryHash.Of(r with { Checksum = string.Empty })) throw new IOException("HelpFiles integrity check failed."); return new VerifiedHelpFilesRecord(r, lease); } catch { lease.Dispose(); throw; } } public HelpFilesRecord Update(HelpFilesRecord expected, RegistryBackupState state, string message) { var current = Read(expected.Id); if (current.Checksum != expected.Checksum) throw new IOException("HelpFiles record changed concurrently."); var next = current with { State = state, Message = message }; storage.Write(next.Id, Serialize(next), replace: true); var read = Read(next.Id); if (read.Checksum != RegistryHash.Of(next with { Checksum = string.Empty })) throw new IOException("HelpFiles record update checksum mismatch."); return read; } 
    public static byte[] Serialize(HelpFilesRecord record) 
    { 
        // The size limit is checked on the final bytes, after the checksum is embedded.
        Validate(record); var signed = record with { Checksum = RegistryHash.Of(record with { Checksum = string.Empty }) }; byte[] data = JsonSerializer.SerializeToUtf8Bytes(signed); if (data.Length > 512 * 1024) throw new IOException("HelpFiles record too large."); return data; 
    } 
    private static void Validate(HelpFilesRecord r) 
    { 
        // CreatedUtc may be up to one minute ahead of this machine's clock.
        if (r.Schema != 1 || r.Id == Guid.Empty || string.IsNullOrWhiteSpace(r.Profile) || r.Profile.Length > 64 || string.IsNullOrWhiteSpace(r.Machine) || r.Machine.Length > 256 || !Enum.IsDefined(r.State) || r.CreatedUtc > DateTime.UtcNow.AddMinutes(1) || r.Message is null || r.Message.Length > 1024) throw new IOException("HelpFiles record is invalid."); HelpFilesPolicy.ValidateSnapshot(r.Original); 
    } 
} 
/// <summary>
/// Holds the storage read lease for as long as the caller keeps this object.
/// </summary>
public sealed class VerifiedHelpFilesRecord(HelpFilesRecord record, IRegistryBackupLease lease) : IDisposable 
{ 
    public HelpFilesRecord Record { get; } = record; 
    public void Dispose() => lease.Dispose(); 
}
