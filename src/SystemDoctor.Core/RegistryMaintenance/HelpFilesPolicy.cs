/*
 * Decides which help-files rule, if any, covers a registry address, and canonicalises help
 * directory paths. Only a named local-machine value with a defined view whose key equals
 * WinHelpKey or HtmlKey (ignoring case) gets a rule.
 */
namespace SystemDoctor.Core.RegistryMaintenance
{
    public static partial class HelpFilesPolicy
    {
        public const string PolicyVersion = "help-files-policy.v1";

        public static string? Rule(RegistryAddress a) =>
            a is null || a.Hive != RegistryHiveScope.LocalMachine || !Enum.IsDefined(a.View) || string.IsNullOrEmpty(a.ValueName) || a.KeyPath is null ? null :
            a.KeyPath.Equals(WinHelpKey, StringComparison.OrdinalIgnoreCase) ? WinRule :
            a.KeyPath.Equals(HtmlKey, StringComparison.OrdinalIgnoreCase) ? HtmlRule : null;

        public static string CanonicalDirectory(string path)
        {
            // Whitespace and then trailing backslashes are stripped, so "C:\Help\ " becomes
            // C:\Help. A drive root "C:\" shrinks to "C:", which LocalPath rejects. Null becomes
            // empty and also throws.
            var directory = path?.Trim().TrimEnd('\\') ?? "";
            return RegistryRules.LocalPath(directory, false) ? directory : throw new IOException("help:directory");
        }
    }
}
