/*
 * One cleanup run's history record: timing, state, planned and deleted counts, and per-file
 * outcomes.
 */
using System;
using System.Collections.Generic;
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.Storage;

public sealed record HistoryEntry(Guid Id, DateTime StartedUtc, DateTime? FinishedUtc, string State, int PlannedFiles, int DeletedFiles, long DeletedBytes, IReadOnlyList<CleanupOutcome> Outcomes);
