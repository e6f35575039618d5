namespace SystemDoctor.Core.Maintenance;

public sealed partial class MaintenanceService
{
    private sealed partial class DeleteAuthority
    {
        // Asked before each final deletion: the review must still be fresh and, for shell caches, Explorer still stopped.
        public bool Check()
        {
            // Once revoked, this stays revoked, so Reason keeps the first revocation message.
            if (revoked) return false;
            var now = clock.GetUtcNow().UtcDateTime;
            // This uses the same 20-minute window as ExecuteAsync. A scan time more than a minute
            // in the future also counts as expired.
            if (now - scanFinished > TimeSpan.FromMinutes(20) || scanFinished > now.AddMinutes(1))
                return Revoke("The review expired during maintenance; run a fresh scan.");
            // Comparing with true means a missing controller counts as Explorer running.
            if (scope == MaintenanceScope.UserCaches && shell?.IsShellAbsent != true)
                return Revoke("Explorer is running again, so shell cache files were left in place.");
            return true;
        }
    }
}
