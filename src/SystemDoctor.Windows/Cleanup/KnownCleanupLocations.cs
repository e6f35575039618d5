namespace SystemDoctor.Windows.Cleanup;

using SystemDoctor.Core.Cleanup;

/// <summary>
/// Windows cleanup source policy. Every source is identified by a category plus an ABSOLUTE evaluated path,
/// never by a recursive basename scan.
/// </summary>
public static partial class KnownCleanupLocations
{
    /// <summary>
    /// Ids here are the category strings that Discover passes to Add; renaming only one side
    /// orphans its roots.
    /// </summary>
    public static IReadOnlyList<CleanupCategory> Categories { get; } =
    [
        new CleanupCategory("UserTemp", "User temporary files", "Windows", "Temporary files created by the current user and applications.", false, true, ""),
        new CleanupCategory("WindowsErrorReporting", "Diagnostic and error reports", "Windows", "Windows Error Reporting staging and archived reports.", false, true, ""),
        new CleanupCategory("Thumbnail", "Thumbnail cache", "Windows", "Explorer thumbnail cache; regenerated automatically.", true, true, ""),
        new CleanupCategory("ApplicationCrash", "Application crash dumps", "Windows", "Crash dumps of application (not Windows) components.", true, true, ""),
        new CleanupCategory("WindowsTemp", "Windows temporary files", "Windows", "Shared Windows temporary files (administrator access may be required).", true, false, "Deleting may prevent investigation of a recent crash."),
        new CleanupCategory("Browser", "Browser cache", "Browsers", "Browser caches, never cookies, sessions, logins, or settings.", false, true, ""),
        new CleanupCategory("BrowserExtended", "Extended browser data", "Browsers", "Additional browser caches rebuilt by the browser.", false, false, "Browsers rebuild these caches on next start, which may slow the first launch."),
        new CleanupCategory("WindowsUpdateDownload", "Windows Update download cache", "Advanced", "Downloaded update payloads already installed (administrator access may be required and Windows Update may be active).", true, false, "Administrator access may be required."),
        new CleanupCategory("WindowsSetupLeftovers", "Windows setup leftovers", "Advanced", "On Windows 11 24H2 and later, only as reported reclaim; on Windows 11 23H2 and earlier, deleting setup logs removes installation diagnostics.", true, false, "Administrator access may be required."),
        new CleanupCategory("IconCache", "Icon cache", "Advanced", "Explorer icon cache; regenerated automatically.", true, true, ""),
    ];

    public static IReadOnlyList<CleanupRoot> Discover()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var roots = new List<CleanupRoot>();
        // The id suffix is the root's list index, so ids stay unique when a category has several
        // roots, e.g. IconCache-3 and IconCache-4.
        void Add(string category, string path, string pattern = "*", int age = 0, bool writable = false,
                 bool recurse = true, string[]? processes = null) =>
            roots.Add(new CleanupRoot($"{category}-{roots.Count}", category, path, pattern, age, writable, recurse,
                processes, category == "UserTemp" || category == "Thumbnail" || category == "IconCache"));

        Add("UserTemp", Path.Combine(localAppData, @"Temp"), writable: true);

        // Archived per-user error reports older than 30 days.
        Add("WindowsErrorReporting", Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportArchive"), "*.wer", age: 30, writable: true);

        // Thumbnail and icon caches under the fixed Explorer cache directory.
        Add("Thumbnail", Path.Combine(localAppData, "Microsoft", "Windows", "Explorer"), @"thumbcache_*.db", writable: true, recurse: false);
        Add("IconCache", Path.Combine(localAppData, "Microsoft", "Windows", "Explorer"), "iconcache_*.db", writable: true, recurse: false);
        // Non-recursive with an exact file name, so only this one file in LocalAppData matches,
        // not the whole tree.
        Add("IconCache", localAppData, "IconCache.db", writable: true, recurse: false);

        // Crash dumps.
        Add("ApplicationCrash", Path.Combine(localAppData, @"CrashDumps"), "*.dmp", age: 7, writable: true);
        // No age limit and not writable, unlike the per-user dump folder.
        Add("ApplicationCrash", Path.Combine(windows, "Minidump"), "*.dmp");
        Add("ApplicationCrash", windows, "MEMORY.DMP", recurse: false);

        // Windows setup / servicing logs.
        Add("WindowsSetupLeftovers", Path.Combine(windows, @"Logs\CBS"), "*.log");

        // Chromium cache directories under each profile.
        (string Vendor, string Product, string Process)[] chromiumBrowsers =
        [
            ("Google", "Chrome", "chrome"),
            ("Microsoft", "Edge", "msedge"),
        ];
        foreach (var browser in chromiumBrowsers)
        {
            var userData = Path.Combine(localAppData, browser.Vendor, browser.Product, "User Data");
            // A browser that is not installed contributes no roots.
            if (!Directory.Exists(userData))
            {
                continue;
            }

            // Only Default and "Profile N" folders count as profiles (ordinal, case-sensitive);
            // other User Data folders are ignored, and at most 50 profiles are taken per browser.
            foreach (var profile in ChildDirectories(userData)
                         .Where(directory => Path.GetFileName(directory) == "Default"
                                             || Path.GetFileName(directory).StartsWith("Profile ", StringComparison.Ordinal))
                         .Take(50))
            {
                // Naming the browser process lets this root be skipped while that browser is
                // running.
                Add("Browser", Path.Combine(profile, "Cache", "Cache_Data"), writable: true, processes: [browser.Process]);
            }
        }

        // Firefox: the cache2 directory under each profile in AppData\Local\Mozilla\Firefox.
        var firefoxProfiles = Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(firefoxProfiles))
        {
            // Every child folder is taken as a profile, capped at 50.
            foreach (var profile in ChildDirectories(firefoxProfiles).Take(50))
            {
                Add("Browser", Path.Combine(profile, "cache2", "entries"), writable: true, processes: ["firefox"]);
            }
        }

        return roots.AsReadOnly();
    }
}
