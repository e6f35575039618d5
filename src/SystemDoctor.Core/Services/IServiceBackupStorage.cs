/*
 * Stores service backup bytes by Guid, with a replace flag on write and a listing call.
 */
namespace SystemDoctor.Core.Services;

public interface IServiceBackupStorage
{
    void Write(Guid id, byte[] bytes, bool replace);
    byte[] Read(Guid id);
    ServiceStorageListing List(CancellationToken token);
}
