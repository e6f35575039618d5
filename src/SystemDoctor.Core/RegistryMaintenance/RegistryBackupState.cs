/*
 * Backup states; the zero value, and so the default, is Prepared.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public enum RegistryBackupState { Prepared, Removed, Restored, NotPerformed, RecoveryRequired, Restoring }
