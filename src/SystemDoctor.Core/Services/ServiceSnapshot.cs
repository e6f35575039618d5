using System.Text.Json.Serialization;

namespace SystemDoctor.Core.Services;

public sealed record ServiceSnapshot(string Name, string DisplayName, string BinaryPath, string Account, uint ServiceType, uint ErrorControl, ServiceStartMode StartMode, bool DelayedAutoStart, ServiceRunState State, bool AcceptsStop, IReadOnlyList<string> Dependencies, IReadOnlyList<string> ActiveDependents, IReadOnlyList<string> InactiveDependencies, string LoadOrderGroup, uint LaunchProtection, bool MetadataAvailable, string MetadataError)
{
    /// <summary>
    /// Name is upper-cased and dependencies sorted ignoring case, so case and order alone do not
    /// change the fingerprint.
    /// </summary>
    [JsonIgnore] public string IdentityFingerprint => ServiceFingerprints.Hash(new { Name = Name.ToUpperInvariant(), BinaryPath, Account, ServiceType, ErrorControl, Dependencies = Dependencies.Order(StringComparer.OrdinalIgnoreCase).ToArray(), LoadOrderGroup, LaunchProtection });
    /// <summary>
    /// Adds the changeable settings to the identity; DisplayName and MetadataError are in neither
    /// fingerprint.
    /// </summary>
    [JsonIgnore] public string ReviewFingerprint => ServiceFingerprints.Hash(new { IdentityFingerprint, StartMode, DelayedAutoStart, State, AcceptsStop, ActiveDependents = ActiveDependents.Order(StringComparer.OrdinalIgnoreCase).ToArray(), InactiveDependencies = InactiveDependencies.Order(StringComparer.OrdinalIgnoreCase).ToArray(), MetadataAvailable });

    public static ServiceSnapshot Unavailable(string name, string display, string reason) => new(name, display, "", "", 0, 0, ServiceStartMode.Unknown, false, ServiceRunState.Unknown, false, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), "", 0, false, reason);
    /// <summary>
    /// Copies the three lists into read-only arrays so later changes to the source lists do not
    /// reach the snapshot.
    /// </summary>
    public ServiceSnapshot Freeze() => this with { Dependencies = Array.AsReadOnly(Dependencies.ToArray()), ActiveDependents = Array.AsReadOnly(ActiveDependents.ToArray()), InactiveDependencies = Array.AsReadOnly(InactiveDependencies.ToArray()) };
}
