using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;

namespace SystemDoctor.Windows.StartupManagement;

/// <summary>
/// Run-value backups kept as RegistryBackupStorage keeps them, one file each: the current user's in the given folder,
/// the computer's (machine scope) in its "machine" sub-folder.
/// </summary>
public sealed class StartupBackupStorage(string directory, bool machineScope) : IRegistryBackupStorage, IRegistryBackupStoragePaging
{
    /// <summary>
    /// Machine-scope backups live in their own "machine" subfolder, so the two scopes never list
    /// each other's files.
    /// </summary>
    private readonly RegistryBackupStorage files = new(machineScope ? Path.Combine(directory, "machine") : directory);

    /// <summary>
    /// Every member forwards to the wrapped RegistryBackupStorage unchanged.
    /// </summary>
    public void Write(Guid id, byte[] data, bool replace) => files.Write(id, data, replace);
    public byte[] Read(Guid id) => files.Read(id);
    public IRegistryBackupLease AcquireRead(Guid id) => files.AcquireRead(id);
    public RegistryBackupListing List(CancellationToken token) => files.List(token);
    public RegistryBackupStoragePage ListPage(int page, CancellationToken token) => files.ListPage(page, token);
}
