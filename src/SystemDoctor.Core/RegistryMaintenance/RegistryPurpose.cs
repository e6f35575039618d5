/*
 * Purpose and target-state enums default to InvalidReference and Unknown.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public enum RegistryPurpose { InvalidReference, Privacy }
public enum RegistryTargetState { Unknown, MissingLocal, Present, Unavailable, OrphanedRegistration }
