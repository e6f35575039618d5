/*
 * Decides which machine-registration rule covers a local-machine value, and canonicalises
 * registration paths. FontsKey and SharedDllsKey must match exactly. Under IfeoKey, only a
 * Debugger value on a key one level down qualifies.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public static partial class MachineRegistrationPolicy
{
    public static string? Rule(RegistryAddress a)
    {
        if (a is null || a.Hive != RegistryHiveScope.LocalMachine || !Enum.IsDefined(a.View) || a.KeyPath is null || string.IsNullOrEmpty(a.ValueName)) return null;
        if (a.KeyPath.Equals(FontsKey, StringComparison.OrdinalIgnoreCase)) return FontRule;
        if (a.KeyPath.Equals(SharedDllsKey, StringComparison.OrdinalIgnoreCase)) return SharedDllsRule;
        // Anything under IfeoKey other than a Debugger value on a child key gets no rule,
        // including a value on IfeoKey itself.
        if (!a.KeyPath.StartsWith(IfeoKey + @"\", StringComparison.OrdinalIgnoreCase) || !a.ValueName.Equals("Debugger", StringComparison.OrdinalIgnoreCase)) return null;
        var image = a.KeyPath[(IfeoKey.Length + 1)..];
        // The leaf must be one key name ending in .exe with at least one character before it:
        // "notepad.exe" (11) passes, while ".exe" (4) and "tools\a.exe" fail.
        return image.Length is > 4 and <= 255 && !image.Contains('\\') && image.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? IfeoDebuggerRule : null;
    }

    /// <summary>An absolute local path without a trailing separator.</summary>
    public static string Canonical(string path)
    {
        var canonical = path?.Trim().TrimEnd('\\') ?? "";
        return RegistryRules.LocalPath(canonical, false) ? canonical : throw new IOException("The machine registration path is not a local absolute path.");
    }
}
