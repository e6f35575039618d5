/*
 * Immutable records that hold service scan results, per-service decisions, and disable and restore
 * plans, each plan keyed by a Guid and a UTC creation time.
 */
using System.Text.Json;

namespace SystemDoctor.Core.Services;

public sealed record ServiceDecision(
    bool CanDisable,
    string Purpose,
    string Impact,
    string Reason);

public sealed record ServiceScan(
    DateTime FinishedUtc,
    IReadOnlyList<ServiceSnapshot> Services,
    IReadOnlyList<string> Warnings);

public sealed record ServiceDisablePlan(
    Guid Id,
    DateTime CreatedUtc,
    IReadOnlyList<ServiceSnapshot> Services);

/// <summary>
/// Pairs two snapshots of one service, Original and ExpectedCurrent, with the backup's id and
/// fingerprint.
/// </summary>
public sealed record ServiceRestoreItem(
    Guid BackupId,
    string BackupFingerprint,
    ServiceSnapshot Original,
    ServiceSnapshot ExpectedCurrent);

public sealed record ServiceRestorePlan(
    Guid Id,
    DateTime CreatedUtc,
    IReadOnlyList<ServiceRestoreItem> Items);
