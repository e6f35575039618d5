namespace SystemDoctor.Core.StartupManagement;
using SystemDoctor.Core.RegistryMaintenance;

/// <summary>Exact Feature 3 transaction for one headerless 12-byte Startup value only.</summary>
public interface IStartupSession : IDisposable
{
    bool CommitAttempted { get; }
    RegistryValueSnapshot Read();
    void Change(RegistryValueSnapshot expected, bool restore, CancellationToken token, Action validate);
}
