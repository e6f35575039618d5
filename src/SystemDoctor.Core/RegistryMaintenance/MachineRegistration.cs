/*
 * Maps machine-wide (HKLM) registry values to the files they register and checks snapshots of
 * those values before they are used. Resolve turns a font entry, an IFEO Debugger string or a
 * SharedDLLs entry into a location: the rule id, the target path, its directory and the Windows
 * root. ValidateSnapshot bounds the snapshot's sizes, runs Resolve, and adds per-rule and security
 * checks. MachineRegistrationRecord.Project wraps a frozen snapshot into the general backup
 * record. Observation builds candidates for the SharedDLLs, Uninstall and IFEO keys.
 */
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using SystemDoctor.Core.FileTools;

namespace SystemDoctor.Core.RegistryMaintenance;

public sealed record MachineRegistrationLocation(string RuleId, string Directory, string Target, string WindowsRoot);

public sealed record MachineRegistrationSnapshot(RegistryValueSnapshot Value, string ClassName, RegistrySecuritySnapshot Security, string WindowsRoot, bool Synthetic = false)
{ public bool IfeoDebuggerOnly { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InstallerOwnershipProof? InstallerOwnership { get; init; }
    /// <summary>
    /// Returns a copy whose value and security are frozen; Project relies on this.
    /// </summary>
    public MachineRegistrationSnapshot Freeze() => this with { Value = Value.Freeze(), Security = Security.Freeze() };
    [JsonIgnore]
    public string Fingerprint => RegistryHash.Of(this);
}

public sealed record MachineRegistrationRecord(
    int Schema, Guid Id, string Profile, string Machine, DateTime CreatedUtc, MachineRegistrationSnapshot Original, RegistryBackupState State, string Message, string Checksum = "")
{
    /// <summary>
    /// The rule id comes from the address again, not from stored state, and the backup record is
    /// built with format 5.
    /// </summary>
    public RegistryBackupRecord Project() => new(Id, Profile, CreatedUtc, Original.Value.Freeze(), State, Message, Checksum, 5)
    {
        RuleId = MachineRegistrationPolicy.Rule(Original.Value.Address), MachineRegistration = Original.Freeze()
    };
}

public static partial class MachineRegistrationPolicy
{
    public const string FontsKey = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
    public const string FontRule = "machine-font-file.v1";
    public const string SharedDllsKey = @"Software\Microsoft\Windows\CurrentVersion\SharedDLLs";
    public const string SharedDllsRule = "machine-shared-dll-observation.v1";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    public const string UninstallRule = "machine-uninstall-observation.v1";
    public const string IfeoKey = @"Software\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
    public const string IfeoRule = "machine-ifeo-observation.v1";
    public const string IfeoDebuggerRule = "machine-ifeo-debugger-scalar.v1";
    /// <summary>
    /// The Uninstall and broad IFEO observation rules are not in this set.
    /// </summary>
    public static bool IsRule(string rule) => rule is FontRule or IfeoDebuggerRule or SharedDllsRule;

    public static MachineRegistrationLocation Resolve(RegistryValueSnapshot value, string windowsRoot)
    {
        if (value is null || value.Data is null)
            throw new IOException("Machine snapshot is missing.");
        // Any rule other than SharedDLLs or IFEO Debugger falls through to the font path below.
        string rule = Rule(value.Address) ?? throw new IOException("Unsupported machine hive/view/key.");
        if (rule == SharedDllsRule) return SharedDllsPolicy.Resolve(value, Canonical(windowsRoot));
        if (rule == IfeoDebuggerRule)
        {
            if (value.Kind != RegistryValueKind.String) throw new IOException("IFEO Debugger must be a REG_SZ value.");
            string r = RegistryPolicy.Decode(value);
            // A quoted value like "C:\Tools\dbg.exe" loses its outer quotes. The length test keeps
            // a bare pair of quotes out, and an unquoted value with spaces is refused.
            if (r.StartsWith('"') && r.EndsWith('"') && r.Length > 2) r = r[1..^1];
            else if (r.Any(char.IsWhiteSpace)) throw new IOException("Unquoted IFEO Debugger contains whitespace.");
            r = Canonical(r); if (!r.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("IFEO Debugger target is not an .exe.");
            return new(rule, Path.GetDirectoryName(r)!, r, Canonical(windowsRoot));
        }
        string vn = value.Address.ValueName; if (string.IsNullOrWhiteSpace(vn) || vn.Length > 240 || vn.Any(char.IsControl)) throw new IOException("Invalid font value name.");
        // This encoder throws on invalid UTF-16, such as a lone surrogate. The bytes are
        // discarded, so the call is only a check.
        new UnicodeEncoding(false, false, true).GetBytes(vn);
        if (value.Kind != RegistryValueKind.String) throw new IOException("Font registrations must be REG_SZ.");
        windowsRoot = Canonical(windowsRoot); string raw = RegistryPolicy.Decode(value);
        // A '%' is refused, so environment-variable forms never reach path handling.
        if (raw.Length == 0 || raw.Length > 1024 || raw.Any(char.IsControl) || raw.Contains('%')) throw new IOException("Invalid machine font target.");
        // A bare file name is placed under the Fonts folder. For example, "arial.ttf" with root
        // C:\Windows becomes C:\Windows\Fonts\arial.ttf.
        if (!raw.Contains('\\'))
        {
            FileAccessPolicy.ValidateLeaf(raw);
            raw = Path.Combine(windowsRoot, "Fonts", raw);
        }
        raw = Canonical(raw);
        string[] allowed = [".fon", ".ttf", ".ttc"];
        // The extension is checked after canonicalizing, so it applies to the final path.
        if (!allowed.Contains(Path.GetExtension(raw), StringComparer.OrdinalIgnoreCase)) throw new IOException("Unsupported machine font extension.");
        return new(FontRule, Path.GetDirectoryName(raw)!, raw, windowsRoot);
    }

    public static void ValidateSnapshot(MachineRegistrationSnapshot? s, bool requireComplete = true)
    {
        // A null or empty raw descriptor fails here, as do any fields outside these size limits.
        if (s is null || s.Value is null || s.Security is null || s.Security.Raw is null || s.Security.Raw.Length > 65536 || s.Security.Raw.Length == 0 || string.IsNullOrWhiteSpace(s.Security.Semantic) || s.Security.Semantic.Length > 200000 || s.ClassName is null || s.ClassName.Length > 255 || string.IsNullOrWhiteSpace(s.Value.NativeKeyPath) || s.Value.NativeKeyPath.Length > 4096)
            throw new IOException("Invalid machine registration snapshot.");
        // Resolve throws for unsupported addresses, so only snapshots that resolve to a target
        // pass.
        var resolved = Resolve(s.Value, s.WindowsRoot);
        if (resolved.RuleId == IfeoDebuggerRule && !s.IfeoDebuggerOnly) throw new IOException("Broad IFEO observation cannot restore unrelated values.");
        if (requireComplete && resolved.RuleId == SharedDllsRule) SharedDllsPolicy.Validate(s);
        // Synthetic snapshots are exempt from needing complete captured security.
        if (requireComplete && !s.Security.Complete && !s.Synthetic) throw new IOException("Machine registration requires captured complete security.");
    }

    public static RegistryCandidate Observation(RegistryValueSnapshot value, string category, string detail)
    {
        var (rule, type) = category switch
        {
            RegistryPolicy.CategorySharedDll => (SharedDllsRule, RegistryPolicy.MachineSharedDllCategory),
            RegistryPolicy.CategoryUninstall => (UninstallRule, RegistryPolicy.MachineUninstallCategory),
            RegistryPolicy.CategoryIfeo => (IfeoRule, RegistryPolicy.MachineIfeoCategory),
            _ => throw new IOException("Unsupported machine observation category.")
        };
        // The switch above already threw for other categories, so the last branch is always IFEO.
        string key = category == RegistryPolicy.CategorySharedDll ? SharedDllsKey :
            category == RegistryPolicy.CategoryUninstall ? UninstallKey : IfeoKey;
        // The value must sit in HKLM under a defined view, at the category's key or one of its
        // subkeys.
        if (value.Address.Hive != RegistryHiveScope.LocalMachine || !Enum.IsDefined(value.Address.View) || (!value.Address.KeyPath.Equals(key, StringComparison.OrdinalIgnoreCase) && !value.Address.KeyPath.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Machine observation address is invalid.");
        // The class name is empty and the target state is Unknown. The category type is appended
        // to the detail text.
        return new(value.Freeze(), string.Empty, RegistryTargetState.Unknown, false, detail + " " + type) { RuleId = rule };
    }
}
