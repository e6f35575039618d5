namespace SystemDoctor.App.ViewModels;

/// <summary>Why maintenance may or may not scan and delete now; described by <see cref="MaintenanceText.Describe"/>.</summary>
public enum MaintenanceAccessReason
{
    ReadyToScan,
    AdministratorRequired
}

/// <summary>Texts of the Maintenance page and window.</summary>
public static class MaintenanceText
{
    public const string Title = "Icon and thumbnail caches";
    public const string SystemTitle = "System prefetch files";
    public const string ExpandedTitle = "System maintenance";
    /// <summary>
    /// This shows as the window warning whenever the scope is neither Prefetch nor SystemCleanup,
    /// or when there is no service.
    /// </summary>
    public const string UserBoundary = "Removes only Explorer's icon and thumbnail cache files of your account. Explorer closes while they are removed and starts again afterwards.";
    public const string SystemBoundary = "Removes only prefetch files from the Windows Prefetch folder. Programs may start more slowly the first time afterwards.";
    public const string ExpandedBoundary = "Removes only the selected shared Windows temporary files, crash dumps and prefetch files of this PC. Removed crash dumps can no longer help to investigate a crash.";
    public const string ScanPrompt = "Scan to find the files this maintenance may remove.";
    public const string HistoryPrompt = "Earlier maintenance runs appear here.";
    public const string NotReady = "System Doctor is not ready for maintenance. Restart it and try again.";
    public const string AdminStarting = "Opening system maintenance as administrator …";
    public const string AdminCancelled = "The administrator request was cancelled.";
    public const string Scanning = "Scanning …";
    public const string ReadOnlyPreview = "The scan did not finish; its results are shown for reference only. Scan again before removing files.";
    public const string ReviewWhenReady = "Choose what to remove, then review the files.";
    public const string Cancelled = "The review was cancelled. Nothing was removed.";
    public const string CancelBeforeChange = "Stopped before any file was changed.";
    public const string RemovingSystemFiles = "Removing the reviewed system files …";
    public const string ClosingShell = "Closing Explorer and removing the reviewed cache files …";
    /// <summary>
    /// It starts with a space because it is appended directly after the result summary.
    /// </summary>
    public const string HistoryWarning = " The history could not be refreshed: ";
    /// <summary>
    /// It is added to the other history warnings, which are joined with single spaces.
    /// </summary>
    public const string HistoryFileTruncated = "Only the most recent runs are shown.";
    /// <summary>
    /// The exception message follows directly after the colon and space.
    /// </summary>
    public const string SystemHistoryUnavailable = "The system maintenance history could not be read: ";
    public const string HistoryEmpty = "No maintenance has run yet.";
    public const string HistoryShowing = "Earlier maintenance runs, newest first.";
    public const string RecoveryStarted = "Explorer is running.";
    public const string RecoveryUnconfirmed = "Explorer could not be confirmed running. Sign out and back in if the taskbar is missing.";
    public const string OneWindowOnly = "Maintenance is not available in this window.";
    public const string InvalidExclusions = "Write each exclusion as a full path on its own line (at most 200).";
    /// <summary>
    /// Error prefixes every exception message with this text.
    /// </summary>
    public const string NotFinished = "Maintenance did not finish: ";

    /// <summary>
    /// Every reason except AdministratorRequired, including ReadyToScan, gives the ready text. The
    /// view model's initial access message comes from here.
    /// </summary>
    public static string Describe(MaintenanceAccessReason reason) => reason switch
    {
        MaintenanceAccessReason.AdministratorRequired => "System maintenance needs administrator rights. Open it as administrator.",
        _ => "Ready to scan."
    };
}
