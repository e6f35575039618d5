/*
 * Checks a captured registry tree for a single CLSID key and tests whether a server path lies
 * under protected system locations. TryScope fixes which key may be captured. Validate requires
 * that scope, checks the parent entry and two or three distinct tree nodes through Node, limits
 * the value counts, and only then passes the tree to Servers. ProtectedTarget is a separate,
 * standalone path test.
 */
using System.IO;

namespace SystemDoctor.Core.RegistryMaintenance;
public sealed record ComServer(string Kind, string Target);
public static partial class ComComponentsPolicy
{
    public const string Rule = "com-direct-servers.v1", ClsidKey = "Software\\Classes\\CLSID";
    /// <summary>
    /// parent is set to the CLSID key even when the check fails. The round-trip comparison with
    /// ToString("B") requires the key name to be exactly a braced GUID, ignoring case, and directly
    /// under the CLSID key.
    /// </summary>
    public static bool TryScope(RegistryAddress a, out string parent, out string leaf)
    { parent = ClsidKey; leaf = ""; if (a is null || !Enum.IsDefined(a.Hive) || !Enum.IsDefined(a.View) || a.ValueName != "" || a.KeyPath is null || !a.KeyPath.StartsWith("Software\\Classes\\CLSID\\", StringComparison.OrdinalIgnoreCase)) return false;
        leaf = a.KeyPath[(ClsidKey.Length+1)..]; if (!Guid.TryParseExact(leaf, "B", out var g) || g == Guid.Empty) return false;
        return leaf.Equals(g.ToString("B"), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// full requires each node's security capture to be complete. The parent entry describes the
    /// CLSID key itself, so its RelativePath must be empty.
    /// </summary>
    public static void Validate(RegistryTreeSnapshot? t, bool full=true)
    { string parent=null!; if(t is null || t.RuleId != Rule || !TryScope(t.Root, out parent, out _) || t.Parent is null || t.Parent.RelativePath != "" || t.Nodes is null || t.Nodes.Count is < 2 or > 3 || t.Nodes.Any(n => n is null || n.RelativePath is null) || t.Nodes.Select(n => n.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != t.Nodes.Count) throw new IOException("Invalid COM tree snapshot.");
        Node(t,t.Parent,parent,full,true); int values=0;
        foreach(var n in t.Nodes){ if(n.RelativePath != "" && !n.RelativePath.Equals("", StringComparison.OrdinalIgnoreCase) && !n.RelativePath.Equals("InprocServer32", StringComparison.OrdinalIgnoreCase) && !n.RelativePath.Equals("LocalServer32", StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid COM child key.");
            // Each node's values must address the root key path, or that path with the child name
            // appended.
            Node(t,n,t.Root.KeyPath+(n.RelativePath==""?"":"\\"+n.RelativePath),full,false); values+=n.Values.Count; }
        // Only the tree nodes count toward this total, and each node may hold at most 2 values.
        // Three nodes with 2 values each give 6, which fails.
        if(values>5) throw new IOException("Too many COM values.");
        // Because the relative paths are distinct, at most one node can match here.
        var it = t.Nodes.SingleOrDefault(n=>n.RelativePath=="") ?? throw new IOException("Missing COM root.");
        // The GUID key may hold only its default value, which must be a string that decodes to at
        // most 4096 characters.
        if(it.Values.Count > 1 || it.Values.Any(v=>v.Address.ValueName!="" || v.Kind!=RegistryValueKind.String || RegistryPolicy.Decode(v).Length>4096) ) throw new IOException("Invalid COM selection values.");
        Servers(t);
    }
    /// <summary>
    /// The parent may hold up to 128 values, while tree nodes may hold 2. The raw security data
    /// must be between 1 and 65536 bytes.
    /// </summary>
    private static void Node(RegistryTreeSnapshot t,RegistryTreeNode n,string path,bool full,bool parent)
    { if(n.Security is null||n.Security.Raw is null||n.Security.Raw.Length is < 1 or > 65536 || (full&&!n.Security.Complete)||string.IsNullOrWhiteSpace(n.Security.Semantic)||n.Security.Semantic.Length>131072||n.ClassName!=""||string.IsNullOrWhiteSpace(n.NativeKeyPath)||n.NativeKeyPath.Length>4096||n.Values is null||n.Values.Count>(parent?128:2)) throw new IOException("Invalid COM key snapshot.");
        // Every value must address exactly this key in the root's hive and view, with a value name
        // that is unique ignoring case and the same native path as the node.
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var v in n.Values)if(v?.Address is null||v.Address.Hive!=t.Root.Hive||v.Address.View!=t.Root.View||!string.Equals(v.Address.KeyPath,path,StringComparison.OrdinalIgnoreCase)||v.Address.ValueName is null||v.Address.ValueName.Length>16383||v.Address.ValueName.Any(char.IsControl)||!names.Add(v.Address.ValueName)||v.NativeKeyPath!=n.NativeKeyPath||v.Data is null||v.Data.Length>65536)throw new IOException("Invalid COM value snapshot.");
    }
    public static bool ProtectedTarget(string target,string windows,string programFiles,string programFilesX86,IReadOnlyList<string>? packageRoots=null)
    {
        // A match needs either equality or a prefix followed by a backslash. So C:\Windows matches
        // C:\Windows\System32 but not C:\WindowsOld. A blank root never matches.
        bool Root(string root)=>!string.IsNullOrWhiteSpace(root)&&(target.Equals(root,StringComparison.OrdinalIgnoreCase)||target.StartsWith(root.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase));
        // A blank Windows root makes every target count as protected.
        return string.IsNullOrWhiteSpace(windows)||target.Contains('~')||target.Split('\\').Any(part=>part.Equals("WindowsApps",StringComparison.OrdinalIgnoreCase))||Root(windows)||Root(programFiles+"\\WindowsApps")||Root(programFilesX86+"\\WindowsApps")||(packageRoots is not null&&packageRoots.Any(Root));
    }
}
