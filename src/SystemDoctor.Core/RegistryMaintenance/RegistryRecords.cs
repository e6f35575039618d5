/*
 * Immutable records describe a finished registry scan, a plan of candidates to remove, and a
 * restore plan whose requests are each built from a backup record with its snapshots frozen.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public sealed record RegistryScan(
    DateTime FinishedUtc,
    IReadOnlyList<RegistryCandidate> Items,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Defaults to an empty list, so a scan built without coverage never exposes null here.
    /// </summary>
    public IReadOnlyList<RegistryCoverage> Coverage { get; init; } = [];
}

public sealed record RegistryRemovalPlan(
    Guid Id,
    DateTime CreatedUtc,
    IReadOnlyList<RegistryCandidate> Items);

/// <summary>Persisted intent to restore one registry value.</summary>
public sealed record RegistryRestoreRequest(
    Guid Id,
    string Checksum,
    RegistryValueSnapshot Original)
{
    public RegistryTreeSnapshot? Tree { get; init; }
    public RegistryGroupSnapshot? Group { get; init; }
    /// <summary>
    /// Help and MachineRegistration are left out of the written JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public HelpFilesSnapshot? Help { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public MachineRegistrationSnapshot? MachineRegistration { get; init; }

    public static RegistryRestoreRequest FromBackup(RegistryBackupRecord record)
    {
        // Copies Id and Checksum and freezes the original value and each snapshot that is present;
        // absent snapshots stay null.
        return new RegistryRestoreRequest(
            record.Id,
            record.Checksum,
            record.Original.Freeze())
        {
            Group = record.Group?.Freeze(),
            Tree = record.Tree?.Freeze(),
            Help = record.Help?.Freeze(),
            MachineRegistration = record.MachineRegistration?.Freeze(),
        };
    }
}

/// <summary>
/// Gathers the restore requests under one Guid and creation time.
/// </summary>
public sealed record RegistryRestorePlan(
    Guid Id,
    DateTime CreatedUtc,
    IReadOnlyList<RegistryRestoreRequest> Items);
