namespace SystemDoctor.Core.StartupManagement;
using SystemDoctor.Core.RegistryMaintenance;

/// <summary>One Run value: Change deletes it to disable the entry, or writes the saved original back to restore it.</summary>
public interface IStartupSession : IDisposable
{
    bool CommitAttempted { get; }
    RegistryValueSnapshot Read();
    void Change(RegistryValueSnapshot expected, bool restore, CancellationToken token, Action validate);
}
