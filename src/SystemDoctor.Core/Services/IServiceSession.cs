namespace SystemDoctor.Core.Services;

/// <summary>Exact service-scoped session obtained for one canonical unique name; it cannot be retargeted.</summary>
public interface IServiceSession : IDisposable
{
    ServiceSnapshot Read();
    /// <summary>
    /// Each mutation receives the expected snapshot; the delayed flag travels separately from mode.
    /// </summary>
    void SetStartup(ServiceSnapshot expected, ServiceStartMode mode, bool delayed, CancellationToken token);
    void Stop(ServiceSnapshot expected, CancellationToken token);
    void Start(ServiceSnapshot expected, CancellationToken token);
}
