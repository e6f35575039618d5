namespace SystemDoctor.App.ViewModels;

/// <summary>Texts of the Cleanup page.</summary>
public static class CleanupContent
{
    public const string SettingsNotice = "Settings could not be loaded, so exclusions are unknown. Cleanup is paused until the settings are readable.";
    public const string ValidationGuidance = "The scan is no longer fresh and complete. Scan again before cleaning.";

    /// <summary>
    /// CleanupViewModel reads these texts by position (0, 1, 2, 3, 5, 6, 9), so reordering or
    /// inserting entries changes which text each state shows.
    /// </summary>
    public static IReadOnlyList<string> States { get; } =
    [
        "Ready to scan",
        "Scanning…",
        "Cleaning…",
        "At least ",
        "Cleanup finished",
        "Scan first",
        "Scan incomplete",
        "Cleanup cancelled",
        "Nothing to clean",
        "Choose the categories, then scan to see how much space can be freed.",
    ];

    /// <summary>
    /// Settings and validation texts are shown as they are; any other message is wrapped so the
    /// user is always told to scan again before cleaning.
    /// </summary>
    public static string Guidance(string message) =>
        message is SettingsNotice or ValidationGuidance ? message : $"Cleanup stopped: {message} Scan again before cleaning.";
}
