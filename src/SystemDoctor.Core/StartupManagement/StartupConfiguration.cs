using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Core.StartupManagement;

/// Immutable projection of one registry-backed startup registration.
public sealed record StartupEntry(RegistryValueSnapshot Original, bool CanDisable, string? Notice)
{
    /// <summary>Human-visible registration identity. Never a shell command.</summary>
    public string Name => Original.Address.ValueName;

    /// <summary>
    /// Decoded command of <see cref="Original"/>; a placeholder text when decoding fails with an I/O error.
    /// </summary>
    public string Command
    {
        get
        {
            // Only IOException is caught; other decode errors propagate from the getter.
            try { return RegistryPolicy.Decode(Original); }
            catch (IOException) { return "no decoded command"; }
        }
    }

    /// <summary>Always reports the enabled state.</summary>
    public string EnabledState => "Enabled";
}
