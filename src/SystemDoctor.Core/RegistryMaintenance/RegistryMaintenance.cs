/*
 * Records that locate a registry value, hold a captured copy of its kind and bytes, and wrap that
 * copy as a candidate change. Addresses give case-insensitive ids, snapshots give a hashed
 * fingerprint, and candidates pick an id for the unit they act on. Freeze detaches copies from
 * shared arrays and lists.
 */
using System.Text.Json.Serialization;

namespace SystemDoctor.Core.RegistryMaintenance;
public sealed record RegistryAddress(
    RegistryHiveScope Hive,
    RegistryBitness View,
    string KeyPath,
    string ValueName)
{
    /// <summary>
    /// Key path and value name are upper-cased, so "Software\Foo" and "SOFTWARE\foo" share one id.
    /// </summary>
    public string Id => $"{Hive}:{View}:{KeyPath.ToUpperInvariant()}:{ValueName.ToUpperInvariant()}";
    /// <summary>
    /// Any hive other than LocalMachine shows as HKCU, and an empty value name shows as (Default).
    /// </summary>
    public string DisplayPath => $"{(Hive == RegistryHiveScope.LocalMachine ? "HKLM" : "HKCU")}:[{(int)View}-bit]\\{KeyPath}\\{(ValueName.Length == 0 ? "(Default)" : ValueName)}";
}

public sealed record RegistryValueSnapshot(
    RegistryAddress Address,
    string NativeKeyPath,
    uint Kind,
    byte[] Data)
{
    /// <summary>
    /// Left out of JSON because it is derived, and the bytes are base64-encoded before hashing.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => RegistryHash.Of(new
    {
        Address = Address.Id,
        NativeKeyPath,
        Kind,
        Data = Convert.ToBase64String(Data)
    });

    public RegistryValueSnapshot Freeze() => this with { Data = Data.ToArray() };
}

public sealed record RegistryCandidate(
    RegistryValueSnapshot Original,
    string Target,
    RegistryTargetState State,
    bool CanRemove,
    string Reason)
{
    public IReadOnlyList<RegistryServerEvidence> Servers { get; init; } = Array.Empty<RegistryServerEvidence>();
    public string? RuleId { get; init; }
    public RegistryPurpose Purpose { get; init; }
    public RegistryGroupSnapshot? Group { get; init; }
    public RegistryTreeSnapshot? Tree { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HelpFilesSnapshot? Help { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MachineRegistrationSnapshot? MachineRegistration { get; init; }
    /// <summary>
    /// A tree id wins over a group id, which wins over the value's own address id.
    /// </summary>
    public string UnitId => Tree?.Id ?? Group?.Id ?? Original.Address.Id;

    /// <summary>
    /// Servers are copied into a new array behind a read-only wrapper.
    /// </summary>
    public RegistryCandidate Freeze() => this with
    {
        Original = Original.Freeze(),
        Group = Group?.Freeze(),
        Tree = Tree?.Freeze(),
        Help = Help?.Freeze(),
        MachineRegistration = MachineRegistration?.Freeze(),
        Servers = Array.AsReadOnly(Servers.ToArray())
    };
}
