using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>Creates the administrator's help file locations service, its backups in directory.</summary>
public static class HelpFilesRuntime
{
    /// <summary>
    /// No third collaborator is passed; ready, when given, goes to the service unchanged.
    /// </summary>
    public static IRegistryMaintenance Create(string directory, Func<bool>? ready = null) =>
        new HelpFilesMaintenance(new HelpFilesBackend(), new HelpFilesRepository(new RegistryBackupStorage(directory)), null, ready);
}
