namespace SystemDoctor.App.ViewModels;

/// <summary>The cleanup category ids the maintenance roots carry (KnownCleanupLocations).</summary>
public static class MaintenanceCategories
{
    /// <summary>
    /// These ids must equal the category ids on scanned candidates. Eligible matches them exactly,
    /// with case sensitivity.
    /// </summary>
    public const string Icons = "IconCache";
    public const string Thumbnails = "Thumbnail";
    public const string SystemTemp = "WindowsTemp";
    public const string SystemCrashDumps = "ApplicationCrash";
    public const string SystemPrefetch = "Prefetch";
}
