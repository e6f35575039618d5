/*
 * Declares a disposable lease over backup bytes, and a settable page cursor with a page count and
 * a notice.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public interface IRegistryBackupLease : IDisposable
{
    byte[] Content { get; }
}

public interface IRegistryBackupPaging
{
    int BackupPage { get; set; }
    int BackupPageCount { get; }
    string BackupPageNotice { get; }
}
