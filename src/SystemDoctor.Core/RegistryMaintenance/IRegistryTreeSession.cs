namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>Exact bounded subtree transaction. It enumerates only reviewed child names and never chooses an absolute address.</summary>
public interface IRegistryTreeSession : IDisposable
{
    bool CommitAttempted { get; }
    RegistryTreeSnapshot Read();
    RegistryTreeNode ReadParent();
    /// <summary>
    /// Only Remove takes exclusions; Restore receives just the snapshot. validateRequest returns
    /// nothing, so it aborts only by throwing.
    /// </summary>
    void Remove(RegistryTreeSnapshot expected, IReadOnlyList<string> exclusions, CancellationToken token, Action validateRequest);
    void Restore(RegistryTreeSnapshot expected, CancellationToken token, Action validateRequest);
}
