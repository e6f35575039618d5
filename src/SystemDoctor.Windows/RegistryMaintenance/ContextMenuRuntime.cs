/*
 * Builds the context-menu registry maintenance service and supplies the operator label that the
 * COM-component runtime also uses.
 */
using System.Security.Principal;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>Creates the admin-only live Registry backup/removal service.</summary>
public static class ContextMenuRuntime
{
    public static IRegistryMaintenance Create()
    {
        var backend = new ContextMenuBackend(true);
        var repository = new RegistryBackupRepository(new ContextMenuStorage(), true, false);
        return new RegistryMaintenanceService(backend, repository, null, true);
    }

    public static string Operator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Gives account name, a colon, then the SID, as in "DOMAIN\name:S-1-5-21-…". When no
            // SID is present the label ends with the colon.
            return identity.Name + ":" + identity.User?.Value;
        }
    }
}
