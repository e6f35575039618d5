/*
 * Unknown is the zero value, so an unset field reads as Unknown.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public enum InstallerOwnershipState { Unknown, Owned, ConfirmedUnowned }
