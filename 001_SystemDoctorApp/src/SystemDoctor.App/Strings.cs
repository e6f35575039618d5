namespace SystemDoctor.App;

public static class Strings
{
    public const string ServiceStartAutomaticDelayed = "Automatic (delayed start)";
    public const string ServiceStartAutomatic = "Automatic";
    public const string ServiceStartManual = "Manual";
    public const string ServiceStartDisabled = "Disabled";
    public const string ServiceUnavailable = "Unavailable";
    public const string StatusRunning = "Running";
    public const string StatusStopped = "Stopped";
    public const string ServiceStarting = "Starting";
    public const string ServiceStopping = "Stopping";
    public const string ServiceEligible = "Can be disabled";
    public const string ServiceBlocked = "Kept as it is";
    public const string ServiceDependents = " Required by: ";
    public const string ServiceRestoreAvailable = "Disabled; the original can be restored";
    public const string ServiceRestoreMatches = "Not changed; the service matches the original";
    public const string ServiceRestoreUnsafe = "Changed only in part; restore the original";
    public const string ServiceRestoreRestored = "Restored";
    public const string ServiceBackupCorrupt = "Unrecognised backup state";
    public const string ServiceNoBackupRequired = "No backup required";
    public const string ActionStatusDone = "Done";
    public const string ActionStatusFailed = "Failed";
}
