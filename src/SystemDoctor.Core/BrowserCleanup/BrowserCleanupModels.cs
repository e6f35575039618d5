/*
 * Defines the shared terms for browser cleanup: the states an item can be in, the kinds of browser
 * data, and what a clean returns.
 */
namespace SystemDoctor.Core.BrowserCleanup;

public enum BrowserCleanupState
{
    Ready,
    NotFound,
    Unsupported,
    Blocked,
    NotScanned
}

public enum BrowserDataKind
{
    Cache,
    History,
    DownloadHistory,
    Cookies
}

public sealed record BrowserCleanupResult(
    int RemovedFiles,
    int KeptFiles,
    IReadOnlyList<string> Details,
    bool RecoveryRequired = false);
