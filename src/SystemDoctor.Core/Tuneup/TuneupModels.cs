using System.Security.Cryptography;
using System.Text.Json;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Core.Tuneup;

public sealed record TuneupPlan(
    string Identity,
    DateTime ReviewedUtc,
    IReadOnlyList<TuneupChange> Changes);

public sealed record TuneupRecord(
    Guid Id,
    int Version,
    string Identity,
    string OsVersion,
    DateTime CreatedUtc,
    TuneupChange Change,
    TuneupState State,
    string Message,
    string Checksum = "");

public sealed record TuneupHistoryRead(
    IReadOnlyList<TuneupRecord> Records,
    IReadOnlyList<string> Warnings,
    int Page = 0,
    int PageCount = 1);

public sealed record TuneupBackupPage(
    RegistryBackupListing Listing,
    int Page,
    int PageCount);

/// <summary>
/// Stores tune-up receipts as checksummed JSON and re-reads each one after it is written.
/// </summary>
public sealed class TuneupRepository(IRegistryBackupStorage storage)
{
    /// <summary>
    /// SHA-256 of the JSON with Checksum blanked, as upper-case hex.
    /// </summary>
    private static string Hash(TuneupRecord record)
        => Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(record with { Checksum = "" })));

    /// <summary>
    /// Returns the copy read back from storage, not the one passed in.
    /// </summary>
    public TuneupRecord Save(TuneupRecord record, bool replace)
    {
        Validate(record);
        record = record with { Checksum = Hash(record) };
        storage.Write(
            record.Id,
            JsonSerializer.SerializeToUtf8Bytes(record),
            replace);
        var stored = Read(record.Id);
        if (stored.Checksum != record.Checksum)
            throw new IOException("The saved tune-up receipt was not written completely");
        return stored;
    }

    public TuneupRecord Read(Guid id)
    {
        using var verified = OpenVerified(id);
        return verified.Record;
    }

    public TuneupHistoryRead ReadAll(CancellationToken token, int page = 0)
    {
        // Storage without paging is treated as a single page 0 of 1.
        var listed = storage is ITuneupBackupPaging paging
            ? paging.ListPage(page, token)
            : new TuneupBackupPage(storage.List(token), 0, 1);
        var records = new List<TuneupRecord>();
        var warnings = new List<string>(listed.Listing.Warnings);
        foreach (var id in listed.Listing.Ids)
        {
            token.ThrowIfCancellationRequested();
            // Receipts that cannot be read become warnings; the rest are still returned.
            try { records.Add(Read(id)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"Tune-up receipt {id} was not read: {exception.Message}");
            }
        }
        return new(records, warnings, listed.Page, listed.PageCount);
    }

    /// <summary>
    /// If parsing fails the lease is released here; otherwise the caller owns it through the
    /// returned object.
    /// </summary>
    public VerifiedTuneupBackup OpenVerified(Guid id)
    {
        var lease = storage.AcquireRead(id);
        try { return new(Parse(id, lease.Content), lease); }
        catch { lease.Dispose(); throw; }
    }

    private static TuneupRecord Parse(Guid id, byte[] bytes)
    {
        // Size limit of 32 × 1024 = 32,768 bytes, checked before parsing.
        if (bytes.Length > 32 * 1024) throw new IOException("The verified tune-up receipt is too large");
        TuneupRecord record;
        try
        {
            record = JsonSerializer.Deserialize<TuneupRecord>(bytes)
                ?? throw new IOException("The verified tune-up receipt is empty");
        }
        catch (JsonException exception)
        {
            throw new IOException("The verified tune-up receipt is malformed", exception);
        }
        Validate(record);
        // The id must match the one requested, and the stored checksum must equal a fresh hash.
        if (record.Id != id || record.Checksum != Hash(record))
            throw new IOException("The verified tune-up receipt failed its integrity check");
        return record;
    }

    private static void Validate(TuneupRecord r)
    {
        if (r.Id == Guid.Empty || r.Version != 1 || string.IsNullOrWhiteSpace(r.Identity)
            || r.Identity.Length > 512)
            throw new IOException("The tune-up receipt is malformed");
        if (r.Change is null || !Enum.IsDefined(r.State))
            throw new IOException("The tune-up receipt is malformed");
        TuneupCatalog.Validate(r.Change.RuleId, r.Change.Original);
        TuneupCatalog.Validate(r.Change.RuleId, r.Change.Target);
        // A receipt must change something: the target exists and differs from the original.
        if (!r.Change.Target.Exists || r.Change.Target == r.Change.Original)
            throw new IOException("The tune-up receipt is malformed");
    }
}

/// <summary>
/// Holds the storage lease for as long as the verified record is in use.
/// </summary>
public sealed class VerifiedTuneupBackup(
    TuneupRecord record,
    IRegistryBackupLease lease) : IDisposable
{
    public TuneupRecord Record { get; } = record;

    public void Dispose() => lease.Dispose();
}
