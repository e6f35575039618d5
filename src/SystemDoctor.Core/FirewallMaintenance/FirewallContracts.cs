/*
 * Contracts for firewall maintenance: a backend that exposes identities, access, scanning, reads
 * by id, target validation against exclusions and creation, plus journal storage returning
 * disposable handles per journal id.
 */
namespace SystemDoctor.Core.FirewallMaintenance;

public interface IFirewallBackend
{
    string OperatorId { get; }
    string MachineId { get; }
    string ProviderId { get; }
    FirewallAccess Access();
    IReadOnlyList<string> Scan(CancellationToken token);
    string? Read(string id);
    void ValidateTarget(ValidatedFirewallSettings settings, IReadOnlyList<string> exclusions);
    void Create(ValidatedFirewallSettings settings);
}

public interface IFirewallJournalStorage
{
    IDisposable AcquireJournal(Guid id);
}
