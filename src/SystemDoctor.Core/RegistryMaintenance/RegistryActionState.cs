/*
 * Outcome of one action; the zero value is Removed, not NotPerformed.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public enum RegistryActionState { Removed, Restored, Skipped, Failed, RecoveryRequired, NotPerformed }
