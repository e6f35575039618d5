namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>
/// Fail-closed guard for an exact HKCR value inside the FileTypes subtree. SystemDoctor never writes or deletes OpenWith, handler, or class values under it.
/// </summary>
public interface IRegistryFileTypesGuard
{
    /// <summary>
    /// Void result: fail-closed rejection must be raised as an exception.
    /// </summary>
    void ValidateFileTypes(RegistryValueSnapshot value, bool restoring);
    void NotifyFileTypes();
}
