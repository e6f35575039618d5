namespace SystemDoctor.Core.RegistryMaintenance;

public static partial class ContextMenuPolicy
{
    /// <summary>The verbs every file shows (the static rule's one root).</summary>
    public const string FileShellRoot = @"*\shell";

    /// <summary>A reviewed root is one named key directly under a known handler list (or, for the static rule, the file verbs) in Software\Classes.</summary>
    public static bool TryScope(RegistryAddress a, string rule, out string parent, out string leaf)
    {
        parent = ""; leaf = "";
        // Only the static and COM rule ids have a scope.
        if (a is null || rule is not (StaticRule or ComRule) || !Enum.IsDefined(a.Hive) || !Enum.IsDefined(a.View) || a.ValueName != "" || a.KeyPath is null) return false;
        // The static rule looks only under `*\shell`. The COM rule looks under the handler lists.
        foreach (var root in rule == StaticRule ? (IReadOnlyList<string>)[FileShellRoot] : Roots)
        {
            var path = @"Software\Classes\" + root;
            if (!a.KeyPath.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase)) continue;
            leaf = a.KeyPath[(path.Length + 1)..]; parent = path;
            // The first root whose prefix matches decides. The leaf must be one key name of 1–255
            // characters that is not `.` or `..`.
            return leaf.Length is > 0 and <= 255 && !leaf.Contains('\\') && !leaf.Any(char.IsControl) && leaf is not ("." or "..");
        }
        return false;
    }

    /// <summary>The program a command value starts: the quoted path, or the text up to ".exe" or the first space.</summary>
    public static bool TryCommand(RegistryValueSnapshot value, out string command, out string reason)
    {
        command = ""; reason = "";
        string text;
        try { text = RegistryPolicy.Decode(value).Trim(); }
        catch (IOException error) { reason = error.Message; return false; }
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            // end < 2 covers both a missing closing quote (-1) and an empty quoted name (1).
            if (end < 2) { reason = "The command has an unterminated quote."; return false; }
            command = text[1..end];
        }
        else
        {
            var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // `C:\My Tools\app.exe /x` gives `C:\My Tools\app.exe`, spaces kept. Without ".exe"
            // only the first space-separated word is taken.
            command = exe < 0 ? text.Split(' ')[0] : text[..(exe + 4)];
        }
        if (command.Length is 0 or > 4096 || command.Any(char.IsControl)) { reason = "The command names no program."; command = ""; return false; }
        return true;
    }
}
