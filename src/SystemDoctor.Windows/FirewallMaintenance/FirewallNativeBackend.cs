/*
 * Reads and creates Windows Defender firewall rules through local CIM sessions on
 * root/StandardCimv2, and reports the operator, machine and provider identities that ownership is
 * bound to. Read and Scan accept only rules with no RuleGroup and a PolicyStoreSourceType of 1,
 * collect each rule's six filter classes, and return deterministic JSON snapshots with sorted keys
 * and exact CIM types. CheckTarget refuses executable paths in protected or excluded locations
 * before any cleanup. FirewallRuntime builds a FirewallManager from this backend, a repository and
 * storage.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using SystemDoctor.Core.FirewallMaintenance;

namespace SystemDoctor.Windows.FirewallMaintenance;

public sealed partial class FirewallNativeBackend : IFirewallBackend
{
    /// <summary>
    /// Set only through the internal constructor; CanClean is true if either this or
    /// QualifiedForRelease is true.
    /// </summary>
    private readonly bool qualification;
    public FirewallNativeBackend() { }
    internal FirewallNativeBackend(bool qualification) { this.qualification = qualification; }
    public bool CanClean => QualifiedForRelease || qualification;
    public string OperatorId
    { get { using var identity=WindowsIdentity.GetCurrent(); return identity.User?.Value ?? throw new IOException("Current Windows account has no SID."); } }
    public string MachineId
    {
        get
        {
            // The 64-bit registry view keeps a 32-bit process from reading a redirected copy of
            // the key.
            using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
            using var key=root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            var uuid=key?.GetValue("MachineGuid") as string ?? throw new IOException("Windows MachineGuid is unavailable for management ownership binding.");
            // Yields "name/guid", so a renamed machine or a reinstalled Windows produces a
            // different id.
            return Environment.MachineName+"/"+uuid;
        }
    }
    const string Ns="root/StandardCimv2";
    /// <summary>
    /// Every captured rule must carry exactly one association of each class here; comparisons sort
    /// the names, so the array order does not matter.
    /// </summary>
    static readonly string[] Filters={"MSFT_NetAddressFilter","MSFT_NetProtocolPortFilter","MSFT_NetApplicationFilter","MSFT_NetServiceFilter","MSFT_NetInterfaceFilter","MSFT_NetInterfaceTypeFilter"};
    static readonly bool QualifiedForRelease=true;
    static readonly IReadOnlyDictionary<string,string> RuntimeHashes=new Dictionary<string,string>(StringComparer.Ordinal){["Microsoft.Management.Infrastructure.dll"]="",["Security.Firewall.MmiAdapter.dll"]="",["helpfiles-defender-context-probe.exe"]=""};
    static string ProviderVersion=>System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory,"WindowsPowerShell","v1.0","Modules","NetSecurity","NetSecurity.psd1")).FileVersion??"0.0.0.0";
    /// <summary>
    /// The id changes whenever the OS build, the NetSecurity module file version, the MMI assembly
    /// identity, the process architecture or the runtime fingerprint changes.
    /// </summary>
    public string ProviderId => "NetFirewall/"+Environment.OSVersion.Version.Build+"/"+ProviderVersion+"/"+typeof(Microsoft.Management.Infrastructure.CimSession).Assembly.FullName+"/"+RuntimeInformation.ProcessArchitecture+"/MMI3-"+RuntimeFingerprint();
    static Microsoft.Management.Infrastructure.Options.CimOperationOptions Options()
    { var o=new Microsoft.Management.Infrastructure.Options.CimOperationOptions{Timeout=TimeSpan.FromSeconds(20)}; o.SetCustomOption("WSManAdditionalOperationTimeout","20",false); return o; }
    /// <summary>
    /// The pattern admits only letters, digits, dot, underscore and hyphen, 1 to 128 characters, so
    /// no quote can reach the WQL literal built in Find.
    /// </summary>
    static void SafeId(string id)=> _=System.Text.RegularExpressions.Regex.IsMatch(id,"^[A-Za-z0-9._-]{1,128}$")?0:throw new IOException("Rule identifier is unsafe.");
    static Microsoft.Management.Infrastructure.CimInstance? Find(Microsoft.Management.Infrastructure.CimSession session,string id)
    { SafeId(id); using var options=Options(); var found=session.QueryInstances(Ns,"WQL","SELECT * FROM MSFT_NetFirewallRule WHERE InstanceID = '"+id+"'",options).ToArray(); if(found.Length>1){foreach(var item in found)item.Dispose();throw new IOException("Rule identifier is ambiguous");} return found.FirstOrDefault(); }
    static object? Value(object? value)
    {
        if(value is null)return null;
        // Arrays are converted element by element through the same rules, so one unsupported
        // element rejects the whole array.
        if(value is Array a)return a.Cast<object>().Select(Value).ToArray();
        // Any other type, such as a date, real number or embedded instance, fails the snapshot
        // instead of serializing it loosely.
        if(value is string or bool or byte or ushort or uint or ulong or short or int or long)return value;
        throw new IOException("Firewall CIM property type is unsupported.");
    }
    // Property values retain their exact CIM type because provider semantics distinguish port numbers, strings, and enum extensions.
    static object Normalize(Microsoft.Management.Infrastructure.CimInstance row){var p=new SortedDictionary<string,object?>(StringComparer.Ordinal);foreach(var x in row.CimInstanceProperties) p.Add(x.Name,new object?[]{x.CimType.ToString(),Value(x.Value)});return new SortedDictionary<string,object?>(StringComparer.Ordinal){["Class"]=row.CimSystemProperties.ClassName,["Properties"]=p};}
    static string Capture(Microsoft.Management.Infrastructure.CimSession session,Microsoft.Management.Infrastructure.CimInstance row)
    {
        // Rejects grouped rules and any source type other than 1 before any association queries
        // run.
        if(Convert.ToString(row.CimInstanceProperties["RuleGroup"].Value,CultureInfo.InvariantCulture)!="" || Convert.ToInt32(row.CimInstanceProperties["PolicyStoreSourceType"].Value,CultureInfo.InvariantCulture)!=1) throw new IOException("Firewall rule is not a local Windows Defender rule.");
        using var options=Options();
        // One association query per filter class; ToArray materializes the results so the finally
        // block can dispose every one.
        var staticAssociations=Filters.SelectMany(cls=>session.EnumerateAssociatedInstances(Ns,row,"MSFT_NetFirewallRuleFilters",cls,"GroupComponent","PartComponent",options)).ToArray();
        try
        {
            // Sorted class names must equal the sorted Filters list, so a missing class, an extra
            // class or a duplicate (for example five or seven entries) all fail.
            if(!staticAssociations.Select(f=>f.CimSystemProperties.ClassName).Order(StringComparer.Ordinal).SequenceEqual(Filters.Order(StringComparer.Ordinal))) throw new IOException("Firewall rule static filter set is incomplete.");
            // Filters are ordered by class name so the same rule always serializes to the same
            // bytes.
            var bytes=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string,object?>(StringComparer.Ordinal){["Rule"]=Normalize(row),["Filters"]=staticAssociations.OrderBy(f=>f.CimSystemProperties.ClassName,StringComparer.Ordinal).Select(Normalize).ToArray()});
            // The limit of 1048576 bytes (1 MiB) is checked on the encoded UTF-8 before converting
            // back to a string.
            if(bytes.Length > 1048576) throw new IOException("Firewall snapshot exceeds its limit.");
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        finally { foreach(var item in staticAssociations)item.Dispose(); }
    }
    /// <summary>
    /// A missing rule returns null; CIM failures are rewrapped as IOException while the ones thrown
    /// here pass through unchanged.
    /// </summary>
    public string? Read(string id){try{using var session=Microsoft.Management.Infrastructure.CimSession.Create(null);using var row=Find(session,id);return row is null?null:Capture(session,row);}catch(Microsoft.Management.Infrastructure.CimException e){throw new IOException("Firewall read failed: "+e.Message,e);}}
    public IReadOnlyList<string> Scan(CancellationToken token)
    {
        // Fetches at most 1001 rows so exceeding the 1000 limit is detected without enumerating
        // the full result.
        try{using var session=Microsoft.Management.Infrastructure.CimSession.Create(null);using var options=Options();var rules=session.QueryInstances(Ns,"WQL","SELECT * FROM MSFT_NetFirewallRule WHERE InstanceID LIKE 'SystemDoctor-FH%'",options).Take(1001).ToArray();var values=new List<string>();
        try{
            if(rules.Length>1000)throw new IOException("Firewall candidate scan exceeds its limit.");
            // Same local, ungrouped test as Capture, but here rules that fail it are skipped
            // rather than thrown on.
            var matching=rules.Where(row => Convert.ToString(row.CimInstanceProperties["RuleGroup"].Value,CultureInfo.InvariantCulture)=="" && Convert.ToInt32(row.CimInstanceProperties["PolicyStoreSourceType"].Value,CultureInfo.InvariantCulture)==1).ToArray();
            // The hash set removes repeated ids first, since ToDictionary would throw on a
            // duplicate key.
            var byRule=matching.Select(row => (string)row.CimInstanceProperties["InstanceID"].Value).ToHashSet(StringComparer.Ordinal).ToDictionary(id=>id,_=>new List<(string,object?)>(),StringComparer.Ordinal);
            // Lists every instance of each filter class once and joins filters to rules by the
            // shared InstanceID, avoiding a query per rule; each row is disposed after
            // normalizing, cancellation is checked per row, and more than 20000 rows of one class
            // aborts.
            foreach(var cls in Filters){var count=0;foreach(var row in session.EnumerateInstances(Ns,cls,options))using(row){token.ThrowIfCancellationRequested();if(++count>20000)throw new IOException("Firewall filter inventory exceeds its limit.");if(row.CimInstanceProperties["InstanceID"].Value is string id&&byRule.TryGetValue(id,out var fs))fs.Add((cls,Normalize(row)));}}
            foreach(var row in matching)
            {
                token.ThrowIfCancellationRequested();string id=(string)row.CimInstanceProperties["InstanceID"].Value;var fs=byRule[id];
                // One rule with an incomplete filter set fails the whole scan, matching the rule
                // Capture applies to a single read.
                if(!fs.Select(f=>f.Item1).Order(StringComparer.Ordinal).SequenceEqual(Filters.Order(StringComparer.Ordinal)))throw new IOException("Firewall rule static filter set is incomplete.");
                // The snapshot shape matches Capture, so a scanned rule and a read of the same
                // rule can be compared as strings.
                var bytes=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string,object?>(StringComparer.Ordinal){["Rule"]=Normalize(row),["Filters"]=fs.OrderBy(f=>f.Item1,StringComparer.Ordinal).Select(f=>f.Item2).ToArray()});
                if(bytes.Length>1048576)throw new IOException("Firewall snapshot exceeds its limit.");values.Add(System.Text.Encoding.UTF8.GetString(bytes));
            }
        }finally{foreach(var row in rules)row.Dispose();}
        return values.AsReadOnly();}catch(Microsoft.Management.Infrastructure.CimException e){throw new IOException("Firewall scan failed: "+e.Message,e);}
    }
    public void ValidateTarget(ValidatedFirewallSettings settings, IReadOnlyList<string> exclusions) { CheckTarget(settings.ApplicationPath, exclusions); }
    public static void CheckTarget(string path, IReadOnlyList<string> exclusions)
    {
        // Paths are compared to this root with the case-insensitive Under test below.
        string root=RegistryMaintenance.HelpFilesPathProbe.SystemWindowsDirectory();
        // A path counts as under root if it equals it or starts with it plus a backslash, so
        // C:\Windows\a.exe matches C:\Windows but C:\WindowsApps\a.exe does not.
        static bool Under(string path,string root)=>path.Equals(root,StringComparison.OrdinalIgnoreCase)||path.StartsWith(Path.TrimEndingDirectorySeparator(root)+"\\",StringComparison.OrdinalIgnoreCase);
        // Refuses paths under the Windows root or the storage root, any path with a
        // WindowsPowerShell or System32 component anywhere (D:\Tools\System32\a.exe included), and
        // any path under a non-blank exclusion after GetFullPath.
        if(Under(path,root)||path.Split('\\').Any(part=>part.Equals("WindowsPowerShell",StringComparison.OrdinalIgnoreCase)||part.Equals("System32",StringComparison.OrdinalIgnoreCase))||exclusions.Any(e=>!string.IsNullOrWhiteSpace(e)&&Under(path,Path.GetFullPath(e)))||Under(path,FirewallStorage.Root))throw new IOException("Firewall executable target is not eligible for cleanup.");
        // Only a Regular classification passes; every other probe result is refused with one
        // combined message.
        if(RegistryMaintenance.HelpFilesPathProbe.Probe(path)!=RegistryMaintenance.HelpFilesPathClassification.Regular)throw new IOException("Firewall marker executable is missing, malformed, wrong-root, non-regular, hardlinked, or has native identity failure.");
    }
    static void NativeCreate(ValidatedFirewallSettings r)
    {
        // The id is checked before a session is opened, so a rejected id makes no CIM call.
        SafeId(r.Id); using var session=Microsoft.Management.Infrastructure.CimSession.Create(null);using var options=Options();
        using var row=new Microsoft.Management.Infrastructure.CimInstance("MSFT_NetFirewallRule","root/StandardCimv2");
        row.CimInstanceProperties.Add(Microsoft.Management.Infrastructure.CimProperty.Create("InstanceID",r.Id,Microsoft.Management.Infrastructure.CimType.String,Microsoft.Management.Infrastructure.CimFlags.None));
        row.CimInstanceProperties.Add(Microsoft.Management.Infrastructure.CimProperty.Create("DisplayName",r.DisplayName,Microsoft.Management.Infrastructure.CimType.String,Microsoft.Management.Infrastructure.CimFlags.None));
        row.CimInstanceProperties.Add(Microsoft.Management.Infrastructure.CimProperty.Create("Description",r.Description,Microsoft.Management.Infrastructure.CimType.String,Microsoft.Management.Infrastructure.CimFlags.None));row.CimInstanceProperties.Add(Microsoft.Management.Infrastructure.CimProperty.Create("Enabled",r.Enabled,Microsoft.Management.Infrastructure.CimType.UInt16,Microsoft.Management.Infrastructure.CimFlags.None));row.CimInstanceProperties.Add(Microsoft.Management.Infrastructure.CimProperty.Create("Profiles",r.Profiles,Microsoft.Management.Infrastructure.CimType.UInt16,Microsoft.Management.Infrastructure.CimFlags.None));row.CimInstanceProperties.Add(Microsoft.Management.Infrastructure.CimProperty.Create("Direction",r.Direction,Microsoft.Management.Infrastructure.CimType.UInt16,Microsoft.Management.Infrastructure.CimFlags.None));
        // Action is always the fixed value 2, whatever the settings hold, and the rule goes to the
        // persistent store.
        row.CimInstanceProperties.Add(Microsoft.Management.Infrastructure.CimProperty.Create("Action",(ushort)2,Microsoft.Management.Infrastructure.CimType.UInt16,Microsoft.Management.Infrastructure.CimFlags.None));options.SetCustomOption("PolicyStore","PersistentStore",false);
        // Program, protocol, ports and addresses travel as operation options rather than instance
        // properties, with the provider building the filters from them.
        options.SetCustomOption("Program",r.ApplicationPath,true);
        options.SetCustomOption("Protocol",r.Protocol,true);
        options.SetCustomOption("LocalPort",System.Linq.Enumerable.ToArray(r.LocalPorts),Microsoft.Management.Infrastructure.CimType.StringArray,true);
        options.SetCustomOption("RemotePort",System.Linq.Enumerable.ToArray(r.RemotePorts),Microsoft.Management.Infrastructure.CimType.StringArray,true);
        options.SetCustomOption("LocalAddress",System.Linq.Enumerable.ToArray(r.LocalAddresses),Microsoft.Management.Infrastructure.CimType.StringArray,true);
        options.SetCustomOption("RemoteAddress",System.Linq.Enumerable.ToArray(r.RemoteAddresses),Microsoft.Management.Infrastructure.CimType.StringArray,true);
        options.SetCustomOption("CimInstanceInput",0u,true);
        // An existing rule with this id becomes FirewallConflictException, any other CIM failure
        // becomes IOException, and the returned instance is disposed at once.
        try { using var created=session.CreateInstance(Ns,row,options); } catch(Microsoft.Management.Infrastructure.CimException e) when(e.NativeErrorCode==Microsoft.Management.Infrastructure.NativeErrorCode.AlreadyExists) { throw new FirewallConflictException("Firewall rule is protected by a competing Windows principal."); } catch(Microsoft.Management.Infrastructure.CimException e) { throw new IOException("Firewall CreateInstance failed: "+e.Message,e); }
    }
}
public static class FirewallRuntime
{
 public static FirewallManager Create(Func<IReadOnlyList<string>> exclusions, Func<bool> ready)
 { return new FirewallManager(new FirewallNativeBackend(),new FirewallRepository(new FirewallStorage()),exclusions,ready); }
 /// <summary>
 /// Reuses the context menu runtime's operator value instead of computing a separate one.
 /// </summary>
 public static string Operator => RegistryMaintenance.ContextMenuRuntime.Operator;
}
