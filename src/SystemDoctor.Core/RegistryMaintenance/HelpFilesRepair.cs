/*
 * Checks a registry value that names a Windows help file (WinHelp .hlp or HTML Help .chm) and
 * resolves it to a canonical directory and full target path. Only the system root and system drive
 * variables are expanded. Snapshots bundle the value with its key's security and class name.
 * ValidateSnapshot bounds-checks a snapshot and then runs Resolve. Saved records are projected
 * into the general registry backup record.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SystemDoctor.Core.RegistryMaintenance
{
    public static partial class HelpFilesPolicy
    {
        public const string WinHelpKey = @"Software\Microsoft\Windows\Help";
        public const string HtmlKey = @"Software\Microsoft\Windows\HTML Help";
        public const string WinRule = "help-winhelp-location.v1";
        public const string HtmlRule = "help-html-help-location.v1";
        public static bool IsRule(string rule) { return rule == WinRule || rule == HtmlRule; }

        /// <summary>
        /// The value name is the file leaf and the data is its directory; e.g. name "x.chm" under
        /// the HTML Help key with data "%SystemRoot%\Help" becomes the canonical Windows root plus
        /// "\Help", then "\Help\x.chm".
        /// </summary>
        public static HelpLocation Resolve(RegistryValueSnapshot value, string windowsRoot)
        {
            if (value == null || value.Data == null) throw new IOException("help:missing-value");
            string rule = Rule(value.Address) ?? throw new IOException("help:rule-mismatch");
            string v = value.Address.ValueName;
            if (v == null || v.Length > 240 || v.Contains('%') || v.Any(char.IsControl))
                throw new IOException("help:bad-value-name");
            SystemDoctor.Core.FileTools.FileAccessPolicy.ValidateLeaf(v);
            // The result is discarded: with throwOnInvalidBytes set, this only rejects names
            // holding unpaired surrogates.
            new UnicodeEncoding(false, false, true).GetBytes(v);
            if (!v.EndsWith(rule == WinRule ? ".hlp" : ".chm", StringComparison.OrdinalIgnoreCase))
                throw new IOException("help:extension-mismatch");
            if (value.Kind != RegistryValueKind.ExpandString && value.Kind != RegistryValueKind.String) throw new IOException("help:kind");
            string d = RegistryPolicy.Decode(value); windowsRoot = CanonicalDirectory(windowsRoot);
            // Variable names are upper-cased so matching ignores case; any other variable throws
            // rather than being left literal.
            if (value.Kind == RegistryValueKind.ExpandString) d = Regex.Replace(d, @"%([^%]+)%", m =>
            {
                string n = m.Groups[1].Value.ToUpperInvariant();
                if (n == "SYSTEMROOT" || n == "WINDIR") return windowsRoot;
                // Trimming turns a root like "C:\" into "C:", so "%SystemDrive%\Windows" keeps a
                // single separator.
                if (n == "SYSTEMDRIVE") return Path.GetPathRoot(windowsRoot).TrimEnd('\\');
                throw new IOException("help:environment");
            });
            // Catches a lone percent sign the pattern could not pair, e.g. "C:\50%".
            if (d.Contains('%')) throw new IOException("help:unexpanded");
            d = CanonicalDirectory(d); string full = Path.Combine(d, v);
            if (full.Length > 1024) throw new IOException("help:path-too-long");
            return new HelpLocation(rule, d, full, windowsRoot);
        }

        /// <summary>
        /// Incomplete security is accepted only when requireComplete is false or the snapshot is
        /// synthetic.
        /// </summary>
        public static void ValidateSnapshot(HelpFilesSnapshot s, bool requireComplete = true)
        {
            if (s == null || s.Value == null || s.Security == null || s.Security.Raw == null || s.Security.Raw.Length > 65536 || s.Security.Raw.Length == 0 || string.IsNullOrWhiteSpace(s.Security.Semantic) || s.Security.Semantic.Length > 200000 || s.ClassName == null || s.ClassName.Length > 255 || string.IsNullOrWhiteSpace(s.Value.NativeKeyPath) || s.Value.NativeKeyPath.Length > 4096) throw new IOException("help:snapshot");
            Resolve(s.Value, s.WindowsRoot);
            if (requireComplete && !s.Security.Complete && !s.Synthetic) throw new IOException("help:incomplete-security");
        }
    }

    public sealed record HelpLocation(string RuleId, string Directory, string Target, string WindowsRoot);

    public sealed record HelpFilesSnapshot(RegistryValueSnapshot Value, string ClassName, RegistrySecuritySnapshot Security, string WindowsRoot, bool Synthetic = false)
    {
        /// <summary>
        /// The with-copy swaps in frozen copies of the nested value and security; other fields
        /// carry over.
        /// </summary>
        public HelpFilesSnapshot Freeze() { return this with { Value = Value.Freeze(), Security = Security.Freeze() }; }
        [JsonIgnore]
        public string Fingerprint { get { return RegistryHash.Of(this); } }
    }

    public sealed record HelpFilesRecord(int Schema, Guid Id, string Profile, string Machine, DateTime CreatedUtc, HelpFilesSnapshot Original, RegistryBackupState State, string Message, string Checksum = "")
    {
        public RegistryBackupRecord Project()
        {
            // The rule id is recomputed from the value's address, and the whole frozen snapshot
            // rides along in Help.
            return new RegistryBackupRecord(Id, Profile, CreatedUtc, Original.Value.Freeze(), State, Message, Checksum, 6) { RuleId = HelpFilesPolicy.Rule(Original.Value.Address), Help = Original.Freeze() };
        }
    }
}
