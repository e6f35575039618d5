namespace SystemDoctor.App;

public static class Strings
{
    public const string MaintenanceScopeShell = "Explorer closes while these cache files are removed and starts again afterwards. Windows rebuilds the caches when they are needed.";
    public const string MaintenanceScopeShared = "These files are shared by everyone who uses this PC. Removed crash dumps can no longer help to investigate a recent crash.";
    public const string MaintenanceScopeUser = "Only the files listed here are removed. Windows creates them again when they are needed.";
    public const string MaintenanceItems = "files";
}
