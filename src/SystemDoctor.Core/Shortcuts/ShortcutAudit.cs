/*
 * Positional records describing a shortcut audit: roots to search, candidates with target state,
 * file stamp and hash, and a finished scan with warnings.
 */
using System;
using System.Collections.Generic;
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.Shortcuts;

public sealed record ShortcutRoot(string Id, string Path, bool CanRemove);

public sealed record ShortcutCandidate(string RootId, string Path, string Target, ShortcutTargetState State, FileStamp Stamp, string Sha256, bool CanRemove, string Reason);

public sealed record ShortcutScan(Guid Id, DateTime FinishedUtc, IReadOnlyList<ShortcutCandidate> Items, IReadOnlyList<string> Warnings);

/// <summary>
/// Holds a scan finish time beside the plan's own creation time and its candidate list.
/// </summary>
public sealed record ShortcutPlan(Guid Id, DateTime CreatedUtc, DateTime ScanFinishedUtc, IReadOnlyList<ShortcutCandidate> Candidates);
