/*
 * Checks captured snapshots of shell context-menu registry keys and throws IOException with
 * RegistryMessages.Invalid whenever a tree breaks a shape or size limit. Validate checks the
 * parent and every node through ValidateNode, then branches on RuleId. The static rule needs a
 * root plus a "command" subkey, and any other rule needs a lone root node whose CLSID Clsid can
 * read. ClsidAbsent and ExecutionContextIndependent are separate predicates fed by the caller, and
 * Representative picks one value to stand for a whole tree.
 */
using Microsoft.Win32;

namespace SystemDoctor.Core.RegistryMaintenance;

public static partial class ContextMenuPolicy
{
    public static IReadOnlyList<string> Roots { get; } = [@"*\shellex\ContextMenuHandlers", @"AllFilesystemObjects\shellex\ContextMenuHandlers", @"Directory\shellex\ContextMenuHandlers", @"Directory\Background", @"Directory\shellex\CopyHookHandlers", @"Drive\shellex\ContextMenuHandlers"];
    public const string StaticRule = "context-static.v1";
    public const string ComRule = "context-com-orphan.v1";
    private static readonly HashSet<string> Protected = new(@"{42042206-2D80-11CE-B2A5-00AA003C1105} {438755C2-A8BA-11D1-B96B-00A0C90312E1} {B4454781-8BED-11CD-B48B-00AA004B4E52} {B544A85D-C4F5-4487-83A0-ACD720E228D1} {09A47860-11B0-4DA5-AFA5-26D86198A780}".Split(' '), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These are the root value names the static branch of Validate accepts with any content up to
    /// 4096 decoded characters; "" is the default value.
    /// </summary>
    private static readonly HashSet<string> Strings = new(["","Encoding","MultiSelectModel","ProgID","Localized Resource Name"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These names are allowed on the static root only as an empty REG_SZ, and a name in neither
    /// set fails validation.
    /// </summary>
    private static readonly HashSet<string> Flags = new([ "EditFlags","DefaultDropEffect","DelegateDropEffect"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Probes four locations, CurrentUser and LocalMachine each in the 64- and 32-bit views, under
    /// Software\Classes\CLSID\; it returns false at the first hit, so true means none of the four
    /// exists.
    /// </summary>
    public static bool ClsidAbsent(RegistryAddress registration, string clsid, Func<RegistryAddress, bool> exists) { foreach (var h in new[] { RegistryHiveScope.CurrentUser, RegistryHiveScope.LocalMachine }) foreach (var b in new[] { RegistryBitness.Registry64, RegistryBitness.Registry32 }) if (exists(registration with { Hive = h, View = b, KeyPath = @"Software\Classes\CLSID\" + clsid })) return false; return true; }
    /// <summary>
    /// Unquoted text is taken whole, arguments included. For "\"C:\Tools\a.exe\" %1" only
    /// C:\Tools\a.exe is checked for %, so a %1 argument outside the quotes does not count.
    /// </summary>
    public static bool ExecutionContextIndependent(RegistryValueSnapshot command, string target, string windowsDirectory) { var text = RegistryPolicy.Decode(command).Trim(); if (text.StartsWith('"') && text.IndexOf('"',1) < 0) return false; var path = text.StartsWith('"') ? text[1..text.IndexOf('"',1)] : text; if (command.Kind==RegistryValueKind.ExpandString && path.Contains('%')) return false; if(string.IsNullOrWhiteSpace(windowsDirectory))return false;
        // Trimming the backslash makes "C:\Windows\" and "C:\Windows" both give
        // C:\Windows\explorer.exe. The prefix test adds "\" so that paths below it match but
        // explorer.exe2 does not.
        foreach (var volatileRoot in new[] { "explorer.exe","rundll32.exe"}) { var root=$@"{windowsDirectory.TrimEnd('\\')}\{volatileRoot}"; if (target.Equals(root,StringComparison.OrdinalIgnoreCase) || target.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase)) return false; } return true; }
    /// <summary>
    /// Picks the value with the lowest Address.Id, ignoring case, across all nodes. A tree without
    /// values falls back to an empty kind-0 value at the root node's native path, and Single throws
    /// unless exactly one root node exists.
    /// </summary>
    public static RegistryValueSnapshot Representative(RegistryTreeSnapshot tree) => tree.Nodes.SelectMany(n=>n.Values).OrderBy(v=>v.Address.Id,StringComparer.OrdinalIgnoreCase).FirstOrDefault()?.Freeze() ?? new(tree.Root, tree.Nodes.Single(n=>n.RelativePath=="").NativeKeyPath, 0u, Array.Empty<byte>());
    /// <summary>
    /// Returns normally only when every check passes. With requireSecurity false, security marked
    /// incomplete is accepted, but raw descriptor bytes are still required.
    /// </summary>
    public static void Validate(RegistryTreeSnapshot tree, bool requireSecurity = true)
    {
        // TryScope supplies the parent key path and the leaf name used below, and a tree must hold
        // 1 to 32 nodes.
        if (tree==null || !TryScope(tree.Root,tree.RuleId,out var scopePath,out var leaf) || tree.Nodes==null || tree.Nodes.Count is <1 or >32 || tree.Parent==null) throw new System.IO.IOException(RegistryMessages.Invalid);
        // The parent is checked against scopePath rather than the root key, and it may hold only
        // default-named values.
        ValidateNode(tree,tree.Parent,scopePath,true,requireSecurity);
        // Relative paths must be unique ignoring case, so with the check below a tree has at most
        // one root node and one command node.
        if(tree.Parent.RelativePath != "" || tree.Nodes.Any(n=>n==null) || tree.Nodes.Select(n=>n.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=tree.Nodes.Count) throw new System.IO.IOException(RegistryMessages.Invalid);
        int values=0;
        foreach (var node in tree.Nodes)
        {
            if (node.RelativePath is not ("" or "command")) throw new System.IO.IOException(RegistryMessages.Invalid);
            ValidateNode(tree,node,tree.Root.KeyPath+(node.RelativePath==""?"":@"\"+node.RelativePath),false,requireSecurity);
            values += node.Values.Count;
        }
        // This cap covers all nodes together, while ValidateNode caps each node separately.
        if (values>128) throw new System.IO.IOException(RegistryMessages.Invalid);
        var root=tree.Nodes.SingleOrDefault(n=>n.RelativePath=="") ?? throw new System.IO.IOException(RegistryMessages.Invalid);
        if (tree.RuleId==StaticRule)
        {
            if(tree.Nodes.Count!=2)throw new System.IO.IOException(RegistryMessages.Invalid);
            foreach(var v in root.Values){var n=v.Address.ValueName;if(Strings.Contains(n)){if(RegistryPolicy.Decode(v).Length>4096)throw new System.IO.IOException(RegistryMessages.Invalid);}else if(!Flags.Contains(n)||v.Kind!=RegistryValueKind.String||RegistryPolicy.Decode(v)!="")throw new System.IO.IOException(RegistryMessages.Invalid);}
            // The command subkey must hold exactly its default value, and TryCommand must accept
            // it.
            var command=tree.Nodes.Single(n=>n.RelativePath=="command");if(command.Values.Count!=1||command.Values[0].Address.ValueName!=""||!TryCommand(command.Values[0],out _,out _))throw new System.IO.IOException(RegistryMessages.Invalid);
            // Each parent value must be a REG_SZ without % and must not name the leaf. A name
            // counts as a ; or , list item with quotes and spaces stripped, or as a
            // whitespace-separated word, so for leaf "Foo" the value "Bar; \"Foo\"" fails.
            foreach(var c in tree.Parent.Values){var d=RegistryPolicy.Decode(c);if(c.Kind!=RegistryValueKind.String||d.Contains('%'))throw new System.IO.IOException(RegistryMessages.Invalid);if(d.Split(new[]{';',','},StringSplitOptions.RemoveEmptyEntries).Any(part=>part.Trim().Trim('"').Equals(leaf,StringComparison.OrdinalIgnoreCase))||d.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries).Contains(leaf,StringComparer.OrdinalIgnoreCase))throw new System.IO.IOException(RegistryMessages.Invalid);} return;
        }
        // Clsid is run only for its checks, and its result is discarded here.
        if(tree.Nodes.Count!=1)throw new System.IO.IOException(RegistryMessages.Invalid); Clsid(tree);
    }
    private static void ValidateNode(RegistryTreeSnapshot tree,RegistryTreeNode node,string path,bool parent,bool requireSecurity)
    {
        if (node.Security?.Raw is not {Length:>0 and <=65536} || (requireSecurity && !node.Security.Complete) || string.IsNullOrWhiteSpace(node.Security.Semantic)||node.Security.Semantic.Length>131072||node.ClassName!=""||string.IsNullOrWhiteSpace(node.NativeKeyPath)||node.NativeKeyPath.Length>4096||node.Values==null||node.Values.Count>128) throw new System.IO.IOException(RegistryMessages.Invalid);
        // Each value must match the tree root's hive and view, the given key path and the node's
        // native path. Names must be unique ignoring case, and on the parent only "" or
        // "(default)" is allowed.
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var v in node.Values){if(v==null||v.Address==null||v.Address.Hive!=tree.Root.Hive||v.Address.View!=tree.Root.View||!string.Equals(v.Address.KeyPath,path,StringComparison.OrdinalIgnoreCase)||v.Address.ValueName==null||v.Address.ValueName.Length>16383||v.Address.ValueName.Any(char.IsControl)||!names.Add(v.Address.ValueName)||v.Data==null||v.Data.Length>65536||v.NativeKeyPath!=node.NativeKeyPath||parent&&v.Address.ValueName is not ("" or "(default)"))throw new System.IO.IOException(RegistryMessages.Invalid);}
    }
    public static string Clsid(RegistryTreeSnapshot tree)
    {
        // The key's last path segment serves as the CLSID when the root has no default value.
        var root=tree.Nodes.Single(n=>n.RelativePath==""); var encoded=tree.Root.KeyPath[(tree.Root.KeyPath.LastIndexOf('\\')+1)..]; if(root.Values.Count>1 || root.Values.Any(v=>v.Address.ValueName!=""||v.Kind!=RegistryValueKind.String))throw new System.IO.IOException(RegistryMessages.Invalid);
        var text=root.Values.Count==0?encoded:RegistryPolicy.Decode(root.Values[0]);
        // The text must be in braced form and equal its own canonical rendering, ignoring case.
        if(!Guid.TryParseExact(text,"B",out var guid)||!text.Equals(guid.ToString("B"),StringComparison.OrdinalIgnoreCase))throw new System.IO.IOException(RegistryMessages.Invalid);
        // A key name that parses as a different GUID is rejected, and the result is the lowercase
        // braced form.
        if(Guid.TryParse(encoded,out var encodedGuid)&&encodedGuid!=guid)throw new System.IO.IOException(RegistryMessages.Invalid); return guid.ToString("B");
    }
}
