/*
 * Lists the direct servers of a COM class snapshot, taking each non-root node's default value as
 * its server. For LocalServer32, TryCommand extracts the program from the command line, so
 * "C:\Tools\srv.exe" /automation gives C:\Tools\srv.exe. Otherwise, or when that extraction fails,
 * the trimmed text without surrounding quotes is used. A node with no default value, a target that
 * is empty, longer than 4096 characters or holds control characters, or a class with no server
 * node throws IOException.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public static partial class ComComponentsPolicy
{
    /// <summary>The direct servers of a COM class: the default value of its InprocServer32 / LocalServer32 keys.</summary>
    public static IReadOnlyList<ComServer> Servers(RegistryTreeSnapshot t)
    {
        var servers = new List<ComServer>();
        foreach (var node in t.Nodes.Where(n => n.RelativePath is not ""))
        {
            var value = node.Values.SingleOrDefault(v => v.Address.ValueName == "") ?? throw new IOException("A COM server key has no default value.");
            var text = RegistryPolicy.Decode(value).Trim();
            var target = node.RelativePath.Equals("LocalServer32", StringComparison.OrdinalIgnoreCase) && ContextMenuPolicy.TryCommand(value, out var command, out _) ? command : text.Trim('"');
            if (target.Length is 0 or > 4096 || target.Any(char.IsControl)) throw new IOException("A COM server target is invalid.");
            servers.Add(new(node.RelativePath, target));
        }
        return servers.Count > 0 ? servers : throw new IOException("The COM class has no direct server.");
    }
}
