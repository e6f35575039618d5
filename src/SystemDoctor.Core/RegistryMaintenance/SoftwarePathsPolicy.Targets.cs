/*
 * Turns a software-path registry value into the local file or folder it names. It reports a reason
 * instead of throwing, including when decoding fails.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public static partial class SoftwarePathsPolicy
{
    /// <summary>The local file or folder a software path value names.</summary>
    public static bool TryTarget(RegistryValueSnapshot value, out string path, out string reason)
    {
        path = ""; reason = "";
        if (Rule(value.Address) is null) { reason = "The value is outside the software path rules."; return false; }
        if (value.Kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString)) { reason = "The value does not hold a path."; return false; }
        // Whitespace is trimmed first, then quotes, then trailing backslashes: ` "C:\Apps\Tool\" `
        // gives C:\Apps\Tool. Unexpanded %VAR% text then fails LocalPath.
        try { path = RegistryPolicy.Decode(value).Trim().Trim('"').TrimEnd('\\'); }
        catch (IOException error) { reason = error.Message; return false; }
        if (RegistryRules.LocalPath(path, false)) return true;
        reason = "The value is not a local path.";
        return false;
    }
}
