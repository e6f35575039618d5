/*
 * Builds the machine registration service from a backend with Windows Installer ownership and a
 * repository over file backups in directory; Operator passes the file tools' value through.
 */
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>Creates the administrator's machine registration service, its backups in directory.</summary>
public static class MachineRegistrationRuntime
{
    public static IRegistryMaintenance Create(string directory, Func<bool>? ready = null) =>
        new MachineRegistrationMaintenance(new MachineRegistrationBackend(new WindowsInstallerOwnership()),
            new MachineRegistrationRepository(new RegistryBackupStorage(directory)), null, ready);

    public static string Operator => FileTools.FileAccessSecurity.Operator;
}
