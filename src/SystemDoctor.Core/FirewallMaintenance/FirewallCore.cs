/*
 * Immutable records for firewall maintenance: candidate rules with a captured snapshot and a
 * support reason, a stored operation record with its checksum, and journal entries that keep a
 * prior checksum.
 */
using System.Text.Json.Serialization;

namespace SystemDoctor.Core.FirewallMaintenance;

public sealed record FirewallCandidate(string RuleId, string Name, string SnapshotJson, bool Supported, string Reason);
public sealed record FirewallJournalEntry(DateTime CapturedUtc,Guid? OperationId,string State,string Message,string PriorChecksum);
public sealed record FirewallRecord(int Schema, Guid Id, string Operator, string Machine,string Provider,DateTime CreatedUtc,
    string SnapshotJson,string State,string Message,string Checksum="")
{
    /// <summary>
    /// When OperationId or History is null, System.Text.Json omits that property from the written
    /// JSON.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public Guid? OperationId { get; init; }
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<FirewallJournalEntry>? History { get; init; }
}
