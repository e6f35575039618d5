/*
 * Snapshots of registry keys grouped under a rule. Freeze copies value and subkey lists into
 * read-only arrays. Groups derive an Id and a content fingerprint, neither serialized to JSON.
 */
using System.Text.Json.Serialization;

namespace SystemDoctor.Core.RegistryMaintenance;

public sealed record RegistryKeySnapshot(RegistryAddress Address, string NativeKeyPath, IReadOnlyList<RegistryValueSnapshot> Values, IReadOnlyList<string> Subkeys)
{
    public RegistryKeySnapshot Freeze() => this with { Values = Array.AsReadOnly(Values.Select(v => v.Freeze()).ToArray()), Subkeys = Array.AsReadOnly(Subkeys.ToArray()) };
}

public sealed record RegistryGroupSnapshot(string RuleId, IReadOnlyList<RegistryKeySnapshot> Keys)
{
    /// <summary>
    /// With no keys the Id ends in a bare colon; otherwise the first key's view follows the rule
    /// id.
    /// </summary>
    [JsonIgnore] public string Id => $"{RuleId}:{(Keys.Count==0 ? "" : (object)Keys[0].Address.View)}";
    /// <summary>
    /// Keys, values and subkeys are sorted case-insensitively first, so the same content in any
    /// order hashes equally.
    /// </summary>
    [JsonIgnore] public string Fingerprint => RegistryHash.Of(new { RuleId, Keys = Keys.OrderBy(k=>k.Address.Id, StringComparer.OrdinalIgnoreCase).Select(k=> new { k.Address.Id, k.NativeKeyPath, Values = k.Values.OrderBy(v=>v.Address.Id, StringComparer.OrdinalIgnoreCase).Select(v=>v.Fingerprint).ToArray(), Subkeys = k.Subkeys.Order(StringComparer.OrdinalIgnoreCase).ToArray() }).ToArray() });
    public RegistryGroupSnapshot Freeze() => this with { Keys = Array.AsReadOnly(Keys.Select(k => k.Freeze()).ToArray()) };
}
