/*
 * Immutable record carrying display text for one entry, a restore command and an optional check
 * command, plus an id and save time.
 */
using SystemDoctor.App.Infrastructure;

namespace SystemDoctor.App.ViewModels;

public sealed record HistoryOriginal(string Name,
                                     string Location,
                                     string State,
                                     string Message,
                                     AsyncCommand RestoreCommand,
                                     AsyncCommand? CheckCommand = null)
{
    /// <summary>
    /// Settable only in an initializer; if omitted it stays Guid.Empty.
    /// </summary>
    public Guid Id { get; init; }
    public DateTime SavedUtc { get; init; }
}
