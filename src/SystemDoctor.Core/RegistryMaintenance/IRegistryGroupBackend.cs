/*
 * Opens a session for an expected group snapshot, either writable or not. The session reads the
 * current group and removes or restores it against an expected snapshot, taking a cancellation
 * token and a request-validation callback.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public interface IRegistryGroupBackend
{
    IRegistryGroupSession OpenGroup(RegistryGroupSnapshot expected, bool writable);
}

public interface IRegistryGroupSession : IDisposable
{
    bool CommitAttempted { get; }
    RegistryGroupSnapshot Read();
    void Remove(RegistryGroupSnapshot expected, CancellationToken token, Action validateRequest);
    void Restore(RegistryGroupSnapshot expected, CancellationToken token, Action validateRequest);
}
