/*
 * Stores registry backups as byte arrays keyed by Guid. Writes take a replace flag, reads can go
 * through a disposable lease, and listing is either whole or by page.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public interface IRegistryBackupStorage
{
    void Write(Guid id, byte[] data, bool replace);
    byte[] Read(Guid id);
    IRegistryBackupLease AcquireRead(Guid id);
    RegistryBackupListing List(CancellationToken token);
}

public interface IRegistryBackupStoragePaging
{
    RegistryBackupStoragePage ListPage(int page, CancellationToken token);
}
