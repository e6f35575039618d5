/*
 * Holds immutable records for service backups, storage listings, backup reads and per-service
 * operation outcomes, plus two helpers: a SHA-256 hex fingerprint of a value's JSON form and a
 * test for exception types counted as expected.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SystemDoctor.Core.Services;

public sealed record ServiceBackupRecord(Guid Id, string MachineId, DateTime CreatedUtc, ServiceSnapshot Original,
    ServiceBackupState State, ServiceSnapshot LastObserved, string Message, string Checksum = "", int Version = 1);

public sealed record ServiceStorageListing(IReadOnlyList<Guid> Ids, bool Truncated, IReadOnlyList<string> Warnings);

public sealed record ServiceBackupRead(IReadOnlyList<ServiceBackupRecord> Entries, IReadOnlyList<string> Warnings);

public sealed record ServiceOutcome(string Name, Guid? BackupId, ServiceActionState State, ServiceSnapshot Observed,
    string Message, bool CompletionUnknown = false);

public sealed record ServiceOperationReport(IReadOnlyList<ServiceOutcome> Outcomes, bool Cancelled);

public static class ServiceFingerprints
{
    public static string Hash<T>(T value)
    {
        // The digest covers the JSON of declared type T, so adding or renaming a serialized
        // property changes every fingerprint.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}

public static class ServiceErrors
{
    public static bool Expected(Exception error)
    {
        // Type patterns also match subclasses, so ArgumentNullException or FileNotFoundException
        // return true; any other type returns false.
        return error is System.ComponentModel.Win32Exception or UnauthorizedAccessException or InvalidOperationException
            or System.Security.SecurityException or ArgumentException or TimeoutException or IOException;
    }
}
