using System.Security.Cryptography;
using System.Text;
using SystemDoctor.Core.FirewallMaintenance;
using SystemDoctor.Windows.Services;

namespace SystemDoctor.Windows.FirewallMaintenance;

public sealed partial class FirewallNativeBackend
{
    /// <summary>
    /// Computed once per process. Names are sorted ordinally so the same set of files always gives
    /// the same fingerprint, whatever order the dictionary holds them in.
    /// </summary>
    static readonly Lazy<string> Fingerprint = new(() =>
    {
        var text = new StringBuilder();
        foreach (var name in RuntimeHashes.Keys.Order(StringComparer.Ordinal))
        {
            // The CIM assembly is hashed where it was actually loaded from; the other names are
            // looked up beside the application.
            var path = name == "Microsoft.Management.Infrastructure.dll" ? typeof(Microsoft.Management.Infrastructure.CimSession).Assembly.Location : Path.Combine(AppContext.BaseDirectory, name);
            // A missing file is recorded as "absent" instead of failing, so its absence still
            // changes the fingerprint.
            text.Append(name).Append('=').Append(File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "absent").Append(';');
        }
        // Only the first 16 hex characters (64 bits) of the combined hash are kept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())))[..16];
    });

    /// <summary>A short hash of the CIM runtime files this process uses, so backups bind to the provider runtime that captured them.</summary>
    static string RuntimeFingerprint() => Fingerprint.Value;

    /// <summary>
    /// Backing up needs only administrator rights; restoring also needs CanClean.
    /// </summary>
    public FirewallAccess Access()
    {
        var administrator = WindowsServiceBackend.IsAdministrator;
        if (!administrator) return new FirewallAccess(false, false, "Administrator rights are required to back up or restore firewall rules.");
        return CanClean ? new FirewallAccess(true, true, "Administrator rights verified.") : new FirewallAccess(true, false, "Administrator rights verified; restoring rules is not qualified on this build.");
    }

    public void Create(ValidatedFirewallSettings settings) => NativeCreate(settings);
}
