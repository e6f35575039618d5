/*
 * Bitness members carry the values 32 and 64; coverage defaults to NotScanned.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public enum RegistryBitness { Registry32 = 32, Registry64 = 64 }
public enum RegistryCoverageState { NotScanned, Scanning, Complete, Partial, Unsupported, Cancelled, Unavailable }
