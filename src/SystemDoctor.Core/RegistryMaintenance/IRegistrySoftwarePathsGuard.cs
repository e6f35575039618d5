/*
 * Validates one value snapshot, with a flag telling whether a restore is underway.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public interface IRegistrySoftwarePathsGuard
{
    void ValidateSoftwarePaths(RegistryValueSnapshot value, bool restoring);
}
