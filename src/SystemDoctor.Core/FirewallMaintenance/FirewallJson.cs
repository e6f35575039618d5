/*
 * Turns firewall approval text into validated settings, narrows them to one fixed catalog shape,
 * and compares observed settings with an approval. FirewallRepository stores these records as
 * checksummed JSON in the backup storage. Every read re-checks the record's size, strict shape, id
 * and checksum. Updates hold a journal lock, reject a record that changed since the caller read
 * it, and push the prior state onto history.
 */
using System.Globalization;using System.Text.Json;using System.Text.Json.Serialization;
using SystemDoctor.Core.RegistryMaintenance;
namespace SystemDoctor.Core.FirewallMaintenance;
public static partial class FirewallJson
{
 public const int Maximum=1024*1024;
 /// <summary>
 /// Numbers go through GetInt64, so a fraction or a value outside the long range throws rather than
 /// being rounded. A repeated property name makes ToDictionary throw.
 /// </summary>
 static object? Read(JsonElement e)=>e.ValueKind switch{JsonValueKind.Object=>e.EnumerateObject().ToDictionary(p=>p.Name,p=>Read(p.Value),StringComparer.Ordinal),JsonValueKind.Array=>e.EnumerateArray().Select(Read).ToArray(),JsonValueKind.String=>e.GetString(),JsonValueKind.Number=>e.GetInt64(),JsonValueKind.True=>true,JsonValueKind.False=>false,JsonValueKind.Null=>null,_=>throw new IOException("Firewall approval contains unsupported JSON.")};
 public static ValidatedFirewallSettings Settings(string text){try{var value=FirewallSettingsPolicy.Validate(Parse(text),1);RequireCatalog(value);return value;}catch(InvalidDataException ex){throw new IOException("Invalid firewall approval: "+ex.Message,ex);}}
 public static void AssertObservedMatches(ValidatedFirewallSettings expected,string observed){try{FirewallSettingsPolicy.AssertObservedMatches(expected,Parse(observed));}catch(InvalidDataException ex){throw new IOException("Observed firewall does not match approval: "+ex.Message,ex);}}
 public static void RequireCatalog(ValidatedFirewallSettings s){
  // Each of these three values must be exactly 2, and the protocol must be one of the two policy
  // constants.
  bool invalid=s.Enabled!=2||s.Direction!=2||s.Profiles!=2;
  invalid=invalid||(s.Protocol is FirewallSettingsPolicy.Tcp or FirewallSettingsPolicy.Udp)==false;
  if(invalid||!s.LocalAddresses.SequenceEqual([FirewallSettingsPolicy.Any])||!s.RemoteAddresses.SequenceEqual([FirewallSettingsPolicy.Any])||!Port(s.LocalPorts)||!Port(s.RemotePorts))throw new IOException("Firewall rules must be the constrained inbound TCP/UDP catalog item.");
 }
 /// <summary>
 /// Needs exactly one entry of plain digits (NumberStyles.None rejects sign, spaces and separators)
 /// in 1..65535: "443" passes, while "0", "+80", "70000" or two entries fail.
 /// </summary>
 static bool Port(IEnumerable<string> values){var v=values.ToArray();return v.Length==1 && ushort.TryParse(v[0],NumberStyles.None,CultureInfo.InvariantCulture,out ushort p)&&p>0;}
 public static string Hash(object? value)=>RegistryHash.Of(value);
}
public sealed partial class FirewallRepository(IRegistryBackupStorage storage)
{private readonly IRegistryBackupStorage storage=storage;
 /// <summary>
 /// The Checksum starts empty and Serialize fills it in. Re-reading through Open returns only a
 /// copy that has passed verification.
 /// </summary>
 public FirewallRecord Save(string account,string machine,string provider,string snapshot){var record=new FirewallRecord(1,Guid.NewGuid(),account,machine,provider,DateTime.UtcNow,snapshot,"planned","Awaiting exact approval","");storage.Write(record.Id,Serialize(record),false);return Read(record.Id);}
 public FirewallRecord Read(Guid id){using var value=Open(id);return value.Record;}
 /// <summary>
 /// On success the read lease passes to the returned VerifiedFirewallRecord, which the caller must
 /// dispose. Any failure disposes the lease before rethrowing. The size limit is checked before
 /// decoding, and unknown JSON members are rejected. The checksum is recomputed over the record
 /// with an empty Checksum, the same way Serialize computes it.
 /// </summary>
 public VerifiedFirewallRecord Open(Guid id)
 {var lease=storage.AcquireRead(id);try
 {if(lease.Content.Length>FirewallJson.Maximum)throw new IOException("Firewall record exceeds limit");FirewallJson.Parse(System.Text.Encoding.UTF8.GetString(lease.Content));FirewallRecord r;try{r=System.Text.Json.JsonSerializer.Deserialize<FirewallRecord>(lease.Content,new JsonSerializerOptions{UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow})??throw new IOException("Missing firewall record");}catch(JsonException ex){throw new IOException("Invalid firewall record",ex);}Validate(r);if(r.Id!=id||r.Checksum!=FirewallJson.Hash(r with{Checksum=""}))throw new IOException("Firewall record checksum mismatch");
  return new VerifiedFirewallRecord(r with{History=r.History is null?null:Array.AsReadOnly(r.History.ToArray())},lease);
 }catch{lease.Dispose();throw;}
 }
 /// <summary>
 /// The journal token stays held through the read, compare and write. A caller passing a stale
 /// expected record gets "Firewall state changed" and nothing is written. The entry appended to
 /// history records the previous operation, state, message and checksum.
 /// </summary>
 public FirewallRecord Update(FirewallRecord expected,string state,string message,Guid operation){if(operation==Guid.Empty||storage is not IFirewallJournalStorage journal)throw new IOException("Firewall history storage is unavailable.");using var token=journal.AcquireJournal(expected.Id);var current=Read(expected.Id);if(current.Checksum!=expected.Checksum)throw new IOException("Firewall state changed");var history=(current.History??Array.Empty<FirewallJournalEntry>()).Append(new FirewallJournalEntry(DateTime.UtcNow,current.OperationId,current.State,current.Message,current.Checksum)).ToArray();var next=current with{State=state,Message=message,OperationId=operation,History=Array.AsReadOnly(history)};storage.Write(next.Id,Serialize(next),true);return Read(next.Id);}
 /// <summary>
 /// The 1,048,576-byte limit applies to the serialized output, just as Open applies it to the
 /// stored bytes.
 /// </summary>
 static byte[] Serialize(FirewallRecord r){Validate(r);var b=JsonSerializer.SerializeToUtf8Bytes(r with{Checksum=FirewallJson.Hash(r with{Checksum=""})});if(b.Length>FirewallJson.Maximum)throw new IOException("Firewall record exceeds limit");return b;}
}
