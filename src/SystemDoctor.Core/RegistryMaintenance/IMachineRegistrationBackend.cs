/*
 * Declares the machine-registration backend and its per-address session, in the same shape as the
 * help-files pair. The backend checks access, runs an exclusion-aware scan that reports coverage,
 * inspects snapshots into candidates and validates snapshots for restore. Open gives a session
 * that reads a snapshot and removes or restores against the original.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>Platform adapter, not catalogue or UI code. Addresses come through a closed bounded reachability API.</summary>
public interface IMachineRegistrationBackend
{
    string ProfileId { get; }
    bool FixtureMode { get; }
    RegistryAccess CheckAccess();
    RegistryScan Scan(IReadOnlyList<string> exclusions, IProgress<RegistryCoverage> progress, CancellationToken token);
    RegistryCandidate Inspect(MachineRegistrationSnapshot snapshot, IReadOnlyList<string> exclusions);
    void ValidateRestore(MachineRegistrationSnapshot snapshot);
    /// <summary>
    /// Open takes one address and a writable flag.
    /// </summary>
    IMachineRegistrationSession Open(RegistryAddress address, bool writable);
}

public interface IMachineRegistrationSession : IDisposable
{
    bool CommitAttempted { get; }
    MachineRegistrationSnapshot Read();
    void Remove(MachineRegistrationSnapshot original, IReadOnlyList<string> exclusions, CancellationToken token, Action validate);
    void Restore(MachineRegistrationSnapshot original, CancellationToken token, Action validate);
}
