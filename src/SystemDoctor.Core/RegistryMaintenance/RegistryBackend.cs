/*
 * Decides which registry keys and values a recent-history cleanup may touch, next to the backend
 * and maintenance contracts. RecentHistoryPolicy accepts only fixed Explorer, common-dialog and
 * Office MRU key shapes. It maps such a path to a prefixed rule string and back, labels it, and
 * picks the values to drop from a key snapshot. RegistryHash fingerprints a value, and
 * RegistryErrors classifies exceptions.
 */
namespace SystemDoctor.Core.RegistryMaintenance;
using System.Buffers.Binary;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Win32;

public interface IRegistryBackend
{
    RegistryAccess CheckAccess();
    string ProfileId{get;}
    Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions,CancellationToken token=default);
    RegistryCandidate Inspect(RegistryValueSnapshot value,IReadOnlyList<string> exclusions);
    IRegistryValueSession Open(RegistryAddress address,bool writable);
    /// <summary>
    /// These default bodies, like the matching ones in IRegistryMaintenance, ignore includePrivacy
    /// and progress and fall back to the plain scan unless an implementation overrides them.
    /// </summary>
    Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions,bool includePrivacy,CancellationToken token=default)
        =>ScanAsync(exclusions,token);
    Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions,bool includePrivacy,IProgress<RegistryCoverage>? progress,CancellationToken token=default)
        =>ScanAsync(exclusions,includePrivacy,token);
}

public interface IRegistryMaintenance
{Task<RegistryAccess> ReadAccessAsync(CancellationToken token=default);
 Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions,CancellationToken token=default);
 Task<RegistryBackupRead> ReadBackupsAsync(CancellationToken token=default);
 Task<RegistryOperationReport> RemoveAsync(RegistryRemovalPlan plan,IReadOnlyList<string> exclusions,CancellationToken token=default);
 Task<RegistryOperationReport> RestoreAsync(RegistryRestorePlan plan,CancellationToken token=default);
 Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions,bool includePrivacy,CancellationToken token=default)
 =>ScanAsync(exclusions,token);
 Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions,bool includePrivacy,IProgress<RegistryCoverage>? progress,CancellationToken token=default)
 =>ScanAsync(exclusions,includePrivacy,token);
}

/// <summary>
/// SHA-256 over the default JSON bytes, giving 64 uppercase hex characters, so two values match
/// only if they serialize identically.
/// </summary>
public static class RegistryHash
{public static string Of<T>(T value)=>Convert.ToHexString(
 SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));}

/// <summary>
/// A type test with is, so subclasses count too, e.g. FileNotFoundException as an IOException.
/// </summary>
public static class RegistryErrors
{public static bool Expected(Exception e)=>e is UnauthorizedAccessException
 or IOException or ArgumentException or System.Security.SecurityException
 or InvalidOperationException or System.ComponentModel.Win32Exception;}

public static partial class RecentHistoryPolicy
{
public const string Prefix="recent-history.v1|";
public const string ExplorerRoot=@"Software\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs";public const string DialogRoot=@"Software\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32";
public const string OfficeRoot=@"Software\Microsoft\Office";
public static readonly string[] OfficeVersions=["14.0","15.0","16.0","17.0"];
public static readonly string[] OfficeApps=["Word","Excel","PowerPoint"];
static bool Equal(string a,string b)=>a.Equals(b,StringComparison.OrdinalIgnoreCase);
/// <summary>
/// One path component of 1 to 255 characters with no slash, backslash or control character, so a
/// child match reaches exactly one level down.
/// </summary>
static bool Leaf(string s)
{
 int n=s.Length;
 if(n<=0||n>255||s==@"\\"||s==@"\"||s.IndexOfAny(['/','\\'])>=0||s.Any(char.IsControl))return false;
 return true;
}
// Canonical paths: component-exact under root or pinned keys, never literal-contains.
public static bool IsOffice(string path)=>path.StartsWith(OfficeRoot+@"\",StringComparison.OrdinalIgnoreCase);
/// <summary>
/// Accepts RecentDocs or one direct child, both ComDlg32 MRU keys (a child only under
/// OpenSavePidlMRU), and Office keys version\app\File or Place MRU, or version\app\User
/// MRU\leaf\File or Place MRU; null or over 1000 characters fails.
/// </summary>
public static bool IsKey(string path)
{
 if(path is null||path.Length>1000)return false;
 if(Equal(path,ExplorerRoot))return true;
 if(path.StartsWith(ExplorerRoot+@"\",StringComparison.OrdinalIgnoreCase))
  return Leaf(path[(ExplorerRoot.Length+1)..]);
 string[] dialogKeys={"OpenSavePidlMRU","LastVisitedPidlMRU"};
 foreach(string key in dialogKeys){string r=@$"{DialogRoot}\{key}";
  if(Equal(path,r))return true;
  if(key=="OpenSavePidlMRU"&&path.StartsWith(r+@"\",StringComparison.OrdinalIgnoreCase))
   return Leaf(path[(r.Length+1)..]);}
 if(!IsOffice(path))return false;
 // E.g. 16.0\Word\User MRU\X\File MRU gives five parts: known version and app, User MRU third,
 // leaf fourth, File MRU last, so it passes.
 var parts=path[(OfficeRoot.Length+1)..].Split('\\');
 if(parts.Length!=3&&parts.Length!=5)return false;
 if(!OfficeVersions.Contains(parts[0],StringComparer.OrdinalIgnoreCase)||!OfficeApps.Contains(parts[1],StringComparer.OrdinalIgnoreCase))return false;
 if(parts.Length==5&&(!Equal(parts[2],"User MRU")||!Leaf(parts[3])))return false;
 return Equal(parts[^1],"File MRU")||Equal(parts[^1],"Place MRU");
}
public static bool IsRule(string rule)=>rule!=null&&rule.StartsWith(Prefix,StringComparison.Ordinal);
/// <summary>
/// RuleFor and PathFor invert each other over valid keys and throw IOException for anything IsKey
/// rejects.
/// </summary>
public static string RuleFor(string path)=>IsKey(path)?Prefix+path:throw new IOException("Rule address is invalid.");
public static string PathFor(string rule)=>IsRule(rule)&&IsKey(rule[Prefix.Length..])
 ?rule[Prefix.Length..]:throw new IOException("Rule address is invalid.");
/// <summary>
/// Office is tested first, then ComDlg32, else Explorer; Label appends the last component, e.g.
/// RecentDocs\.txt gives "Windows Explorer MRU: .txt".
/// </summary>
public static string Category(string rule)=>IsOffice(PathFor(rule))?"Office MRU":PathFor(rule).StartsWith(DialogRoot+@"\",StringComparison.OrdinalIgnoreCase)?"Shared Office reference":"Windows Explorer MRU";
public static string Label(string rule)=>Category(rule)+": "+PathFor(rule).Split('\\').Last();
static bool Number(string name)=>Regex.IsMatch(name,@"^[0-9]+$",RegexOptions.CultureInvariant);
// Collect removed values from one parsed canonical snapshot.
public static IReadOnlyList<RegistryValueSnapshot> RemovedValues(RegistryKeySnapshot key)
{
 // Office keys lose only String values whose decoded text has the bracketed F, T and optional O
 // stamp then * and that Unpinned accepts.
 if(IsOffice(key.Address.KeyPath))return[.. key.Values.Where(v=>
  v.Kind==RegistryValueKind.String
  &&RegistryPolicy.Decode(v) is var text
  &&Regex.IsMatch(text,@"^\[F[0-9]{8}\]\[T[0-9A-F]{16}\](\[O[0-9]{8}\])?\*.+$",RegexOptions.CultureInvariant)
  &&Unpinned(text))];
 // Other keys lose MRUList, MRUListEx and every all-digit name such as 0 or 12.
 return[.. key.Values.Where(v=>Equal(v.Address.ValueName,"MRUList")
  ||Equal(v.Address.ValueName,"MRUListEx")
  ||Number(v.Address.ValueName))];
}
// Cleaned group preserving all unrelated values and keys.
public static RegistryGroupSnapshot Cleaned(RegistryGroupSnapshot group)=>group with{
 Keys=[.. group.Keys.Select(k=>{
 // Matched by Id ignoring case; unselected values and key order survive through with-copies.
 var removed=RemovedValues(k).Select(v=>v.Address.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
 return k with{Values=[.. k.Values.Where(v=>!removed.Contains(v.Address.Id))]};})]};
}
