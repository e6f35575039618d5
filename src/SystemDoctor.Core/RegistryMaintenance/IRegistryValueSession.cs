namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>
/// Exact read/mutate handle for one registry value. Presence and absence are the only executable actions; ACL and ownership are
/// not write verbs. Current observed data never chooses a mutation target.
/// </summary>
public interface IRegistryValueSession : IDisposable
{
    bool CommitAttempted { get; }
    RegistryValueSnapshot Read();
    /// <summary>
    /// The target comes from the expected state, not from current data. validateRequest carries the
    /// caller's request check into the operation.
    /// </summary>
    void Remove(RegistryCandidate expected, IReadOnlyList<string> exclusions, CancellationToken token, Action validateRequest);
    void Restore(RegistryValueSnapshot expected, CancellationToken token, Action validateRequest);
}
