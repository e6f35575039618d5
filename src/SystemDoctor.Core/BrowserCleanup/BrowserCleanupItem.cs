/*
 * Describes one kind of browser profile data; FileCount and Bytes default to zero when omitted.
 */
namespace SystemDoctor.Core.BrowserCleanup;

public sealed record BrowserCleanupItem(
    Guid Id,
    string Browser,
    string Profile,
    BrowserDataKind Kind,
    BrowserCleanupState State,
    string Detail,
    string Location,
    int FileCount = 0,
    long Bytes = 0);
