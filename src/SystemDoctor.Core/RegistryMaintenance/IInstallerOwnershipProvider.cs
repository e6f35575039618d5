namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>Read-only by construction: no implementation has an execution member.</summary>
public interface IInstallerOwnershipProvider
{
    /// <summary>
    /// The only member; keep it an observation so the read-only summary stays true.
    /// </summary>
    InstallerOwnershipProof Observe(string target, string binding, bool fresh, CancellationToken token);
}
