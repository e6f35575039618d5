/*
 * Turns either a firewall rule candidate or a stored backup record into a selectable list row. Its
 * name, rule id, state and details text are read from the rule's snapshot JSON. A candidate row
 * can be selected only when it is supported, and a record row only when it is bound.
 */
using System.Linq;
using System.Windows;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.FirewallMaintenance;

namespace SystemDoctor.App.ViewModels;

public sealed class FirewallRow : ObservableObject
{
    private bool selected;
    /// <summary>
    /// False marks a record shown for recovery only: State shows that text and the row cannot be
    /// selected.
    /// </summary>
    private readonly bool bound;
    public FirewallCandidate? Candidate { get; }
    public FirewallRecord? Record { get; }
    public FirewallRow(FirewallCandidate candidate) { bound=true; Candidate=candidate; Name=candidate.Name; RuleId=candidate.RuleId; State=candidate.Supported?"Found":"Unsupported"; Details=candidate.Reason+"\n"+Describe(candidate.SnapshotJson); }
    public FirewallRow(FirewallRecord record, bool bound = true)
    {
        Record = record; this.bound = bound; var settings=FirewallJson.Settings(record.SnapshotJson); Name=settings.DisplayName; RuleId=settings.Id; State=bound?record.State:"Recovery only";
        // When History is null, both audit counts show zero; the failed count includes only
        // entries whose State is "Failed".
        Details = "Backup: "+record.Id+"\nCreated: "+record.CreatedUtc.ToString("u")+"\nOperator: "+record.Operator+"\nMachine: "+record.Machine+"\nProvider: "+record.Provider+"\nData path: "+record.State+"\nOperation: "+(record.OperationId?.ToString()??"unknown")+"\nAudit events: "+(record.History?.Count ?? 0)+"\nFailed audit events: "+(record.History?.Count(h=>h.State=="Failed")??0)+"\n"+record.Message+"\n"+Describe(record.SnapshotJson);
    }
    /// <summary>
    /// An IOException while reading the snapshot yields fixed text; the record constructor reads it
    /// earlier without this catch.
    /// </summary>
    private static string Describe(string json)
    { try { var s=FirewallJson.Settings(json); return "Application: "+s.ApplicationPath+"\nProtocol: "+s.Protocol+"\nLocal ports: "+string.Join(", ",s.LocalPorts)+"\nRemote ports: "+string.Join(", ",s.RemotePorts)+"\nRemote addresses: "+string.Join(", ",s.RemoteAddresses)+"\nAssignment: "+s.Id; } catch (System.IO.IOException) { return "Content not used for matching."; } }
    public string Name { get; }
    public string RuleId { get; }
    public string State { get; }
    public string Details { get; }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this means either a bound record row or a supported
    /// candidate row.
    /// </summary>
    public bool CanSelect => Record is not null && bound || Candidate?.Supported == true;
    public bool IsSelected { get => selected; set => Set(ref selected, value); }
}

public sealed record FirewallReview(string Action, string Details);
