/*
 * History entries read back, plus warnings for files that failed to load.
 */
using System.Collections.Generic;

namespace SystemDoctor.Core.Storage;

public sealed record HistoryRead(IReadOnlyList<HistoryEntry> Entries, IReadOnlyList<string> Warnings);
