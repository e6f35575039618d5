/*
 * Holds the data passed around firewall maintenance: plans, outcomes and backup pages, a verified
 * record tied to its storage read lease, and an immutable settings snapshot.
 */
using SystemDoctor.Core.RegistryMaintenance;
using System.Collections.ObjectModel;
namespace SystemDoctor.Core.FirewallMaintenance;
public sealed record FirewallPlan(Guid Id,DateTime CreatedUtc,string Operator,string Machine,string Provider,IReadOnlyList<FirewallCandidate> Items,IReadOnlyList<FirewallRecord> Records);
public sealed record FirewallOutcome(Guid? BackupId,string? RuleId,string State,string Message);
public sealed record FirewallBackupPage(IReadOnlyList<FirewallRecord> Records,int Page,int Pages,IReadOnlyList<string> Warnings){public bool IsFailed{get;init;}}
/// <summary>
/// Disposing releases the storage read lease that Open acquired. Keep this object alive only as
/// long as the lease is needed.
/// </summary>
public sealed class VerifiedFirewallRecord(FirewallRecord record,IRegistryBackupLease lease):IDisposable{private readonly IRegistryBackupLease lease=lease;public FirewallRecord Record{get;}= record;public void Dispose()=>lease.Dispose();}
public sealed class ValidatedFirewallSettings
{
 public string Id{get;private set;}=null!;
 public string DisplayName{get;private set;}=null!;
 public string Description{get;private set;}=null!;
 public string ApplicationPath{get;private set;}=null!;
 public string Protocol{get;private set;}=null!;
 /// <summary>
 /// The constructor never assigns this, and the class has no other setter call, so every instance
 /// reports 2.
 /// </summary>
 public ushort Enabled{get;private set;}=2;
 public ushort Direction{get;private set;}
 public ushort Profiles{get;private set;}
 public ReadOnlyCollection<string> LocalPorts{get;private set;}=null!;
 public ReadOnlyCollection<string> RemotePorts{get;private set;}=null!;
 public ReadOnlyCollection<string> LocalAddresses{get;private set;}=null!;
 public ReadOnlyCollection<string> RemoteAddresses{get;private set;}=null!;
 /// <summary>
 /// Each array is cloned before being wrapped read-only, so later changes to the caller's arrays do
 /// not reach these settings. A null array throws.
 /// </summary>
 internal ValidatedFirewallSettings(string id,string display,string description,string path,string protocol,ushort direction,ushort profiles,string[] localPorts,string[] remotePorts,string[] local,string[] remote)
 {Id=id;DisplayName=display;Description=description;ApplicationPath=path;Protocol=protocol;Direction=direction;Profiles=profiles;LocalPorts=Array.AsReadOnly((string[])localPorts.Clone());RemotePorts=Array.AsReadOnly((string[])remotePorts.Clone());LocalAddresses=Array.AsReadOnly((string[])local.Clone());RemoteAddresses=Array.AsReadOnly((string[])remote.Clone());}
}
