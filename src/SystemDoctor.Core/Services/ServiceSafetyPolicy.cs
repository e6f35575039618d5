/*
 * Decides which services may be disabled or restored. A fixed, case-insensitive catalogue of
 * optional names is the only way a service can qualify. Evaluate then applies ordered checks on
 * metadata, type, protection, start mode, run state and dependencies, and reports the first one
 * that fails. RequireRestore reuses Evaluate on the stored original and adds checks against the
 * live service, while RequireUnchanged compares review fingerprints.
 */
namespace SystemDoctor.Core.Services;

public static class ServiceSafetyPolicy
{
    /// <summary>
    /// Each value pairs the display label with the reason shown beside it; keys match ignoring
    /// case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Label, string Reason)> Optional = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
    {
        ["DiagTrack"] = ("Connected User Experiences and Telemetry", "Some users disable this to avoid diagnostic telemetry."),
        ["dmwappushservice"] = ("Device Management Wireless Application Protocol Push", "Only affects wireless device-management notifications."),
        ["MapsBroker"] = ("Downloaded Maps Manager", "Only used by downloaded Maps features."),
        ["lfsvc"] = ("Geolocation Service", "Prevents applications from using Windows location APIs until re-enabled."),
        ["PcaSvc"] = ("Program Compatibility Assistant", "Background compatibility analysis can be disabled manually."),
        ["WMPNetworkSvc"] = ("Windows Media Player Network Sharing", "Only used by Windows Media Player network sharing.")
    };
    /// <summary>
    /// Blank or whitespace names return false before the lookup, which also keeps null away from
    /// the dictionary.
    /// </summary>
    public static bool IsOptionalName(string? name) => !string.IsNullOrWhiteSpace(name) && Optional.ContainsKey(name);

    public static ServiceDecision Evaluate(ServiceSnapshot service)
    {
        // A name outside the catalogue can never be disabled, whatever its state.
        if (!Optional.TryGetValue(service.Name, out var text))
            return new(false, "Not reviewed", "This service has not been identified as an optional built-in service.", "Future ordinary removal requires an explicit catalogue, impact analysis and a clear review.");
        string? blocked = null;
        // Checks run in order and only the first failing reason is kept. For example, a running
        // service with active dependents reports the dependents, not the stop-control check. Any
        // type code other than the four listed, a nonzero launch protection or an error-control
        // value above 1 also blocks.
        if (!service.MetadataAvailable) blocked = "Metadata could not be read, so the action is disabled.";
        else if (service.ServiceType is not (32 or 16 or 272 or 288)) blocked = "Only standalone services are intentionally manageable.";
        else if (service.LaunchProtection != 0 || service.ErrorControl > 1) blocked = "Protected launch or critical error configuration.";
        else if (service.StartMode is not (ServiceStartMode.Automatic or ServiceStartMode.Manual)) blocked = "Only automatic, delayed or manual startup types are modified.";
        else if (service.State is not (ServiceRunState.Stopped or ServiceRunState.Running)) blocked = "The service is between lifecycle states.";
        else if (service.ActiveDependents.Count != 0) blocked = "The service is required by active services.";
        else if (service.State == ServiceRunState.Running && !service.AcceptsStop) blocked = "The running service does not present a stop control.";
        else if (service.State == ServiceRunState.Running && service.InactiveDependencies.Count != 0) blocked = "One or more required services are no longer installed.";
        else if (service.StartMode != ServiceStartMode.Automatic && service.DelayedAutoStart) blocked = "Delayed-start metadata is inconsistent.";
        // CanDisable is true only when no check set a reason; the label and reason come from the
        // catalogue either way.
        return new(blocked == null, text.Label, text.Reason, blocked ?? "Ready to disable with a verified recovery record.");
    }
    public static void RequireRestore(ServiceBackupRecord backup, ServiceSnapshot current)
    {
        var o = backup.Original;
        // Evaluate runs on the stored original, so a backup whose original was not eligible is
        // rejected even if the live service now qualifies.
        if (!Evaluate(o).CanDisable) throw new IOException("The stored backup is not for a reviewed optional service.");
        if (!current.MetadataAvailable || current.IdentityFingerprint != o.IdentityFingerprint)
            throw new IOException("The current service no longer matches the backup.");
        // Only Stopped or Running is accepted, the same stable states that Evaluate requires.
        if (current.State is not (ServiceRunState.Stopped or ServiceRunState.Running)) throw new IOException("The service lifecycle state is no longer stable.");
        // True when the backup is Disabled and its last observed snapshot has the original
        // identity and the same start mode and delayed flag as the live service.
        var expectedRecord = backup.State == ServiceBackupState.Disabled && backup.LastObserved is { } expected && expected.IdentityFingerprint == o.IdentityFingerprint && expected.StartMode == current.StartMode && expected.DelayedAutoStart == current.DelayedAutoStart;
        // Covers a recovery-required backup whose original was delayed automatic while the live
        // service is now plain automatic.
        var firstRestoreOfOptionalAutomatic = backup.State == ServiceBackupState.RecoveryRequired && o.StartMode == ServiceStartMode.Automatic && o.DelayedAutoStart && current.StartMode == ServiceStartMode.Automatic && !current.DelayedAutoStart;
        // A live Disabled start mode always passes. Otherwise the start settings must equal the
        // original unless one of the two cases above holds; for example, an original Manual with a
        // live Automatic on a NotPerformed backup throws.
        if (current.StartMode != ServiceStartMode.Disabled && !expectedRecord && !firstRestoreOfOptionalAutomatic && (current.StartMode != o.StartMode || current.DelayedAutoStart != o.DelayedAutoStart))
            throw new IOException("The startup type violates the service's safety invariant.");
        // Missing dependencies block only when the original was running and the live service is
        // stopped, since only that case needs a start.
        if (o.State == ServiceRunState.Running && current.State == ServiceRunState.Stopped && current.InactiveDependencies.Count != 0)
            throw new IOException("Required services are missing: " + string.Join(", ", current.InactiveDependencies));
        // When the original was stopped but the service now runs, it needs no active dependents
        // and must accept a stop.
        if (o.State == ServiceRunState.Stopped && current.State == ServiceRunState.Running && (current.ActiveDependents.Count != 0 || !current.AcceptsStop))
            throw new IOException("Dependent services or a stop control are unavailable.");
    }
    public static void RequireUnchanged(ServiceSnapshot expected, ServiceSnapshot current)
    {
        // This compares ReviewFingerprint rather than IdentityFingerprint, and unreadable current
        // metadata always fails.
        if (!current.MetadataAvailable || current.ReviewFingerprint != expected.ReviewFingerprint)
            throw new IOException("Service metadata changed before execution.");
    }
}
