/*
 * Abstracts directory locking, released by disposing the returned handle, along with enumeration,
 * attributes and file length; StorageScanState lists scan outcomes.
 */
namespace SystemDoctor.Core.StorageDoctor;

public interface IStorageAccess
{
    IDisposable LockDirectory(string path);
    IEnumerable<string> Enumerate(string path);
    FileAttributes Attributes(string path);
    long FileLength(string path);
}
public enum StorageScanState { Completed, Partial, Cancelled }
