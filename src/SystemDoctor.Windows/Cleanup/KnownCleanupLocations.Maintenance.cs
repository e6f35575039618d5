/*
 * Builds the cleanup roots for one maintenance scope. The user-cache scope reuses the discovered
 * roots of the icon and thumbnail categories, and the Prefetch scope returns only the Prefetch
 * root. Any other scope returns the Windows Temp, minidump and MEMORY.DMP roots together with that
 * same Prefetch root.
 */
namespace SystemDoctor.Windows.Cleanup;

using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Maintenance;

public static partial class KnownCleanupLocations
{
    /// <summary>The roots of one maintenance scope: Explorer's icon and thumbnail caches, or the shared Windows folders.</summary>
    public static IReadOnlyList<CleanupRoot> Maintenance(MaintenanceScope scope)
    {
        if (scope == MaintenanceScope.UserCaches) return Discover().Where(r => r.CategoryId is "IconCache" or "Thumbnail").ToArray();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // One object serves both the Prefetch scope and the full Windows list, so both describe
        // Prefetch the same way.
        CleanupRoot prefetch = new("Prefetch-0", "Prefetch", Path.Combine(windows, "Prefetch"), "*.pf", 0, true, false);
        if (scope == MaintenanceScope.Prefetch) return [prefetch];
        return
        [
            new("WindowsTemp-1", "WindowsTemp", Path.Combine(windows, "Temp"), "*", 0, true, true, null, true),
            new("ApplicationCrash-2", "ApplicationCrash", Path.Combine(windows, "Minidump"), "*.dmp", 0, true),
            new("ApplicationCrash-3", "ApplicationCrash", windows, "MEMORY.DMP", 0, true, false),
            prefetch,
        ];
    }
}
