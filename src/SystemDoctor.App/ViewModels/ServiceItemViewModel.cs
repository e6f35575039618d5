/*
 * Wraps service snapshots, service backup records and service action outcomes as bindable rows
 * with display text and a guarded selection. Service rows and backup rows keep a CanSelect flag
 * that SetWritable recomputes from write access and the item's own eligibility. Their IsSelected
 * setter stores false whenever CanSelect is false, so a read-only row cannot stay selected.
 * SelectionChanged lets a parent list react to each effective change. Result rows are immutable
 * records that only map an outcome to labels.
 */
using System.Runtime.CompilerServices;
using static SystemDoctor.App.ViewModels.ServiceLabels;
using static SystemDoctor.Core.Services.ServiceBackupState;
using static SystemDoctor.Core.Services.ServiceRunState;
using static SystemDoctor.Core.Services.ServiceStartMode;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Services;

namespace SystemDoctor.App.ViewModels;

using static Strings;
/// <summary>
/// accessReason is a captured primary-constructor parameter. SetWritable overwrites it, and
/// SelectionExplanation reads the latest value when a row is read-only because of access rather
/// than policy.
/// </summary>
public sealed class ServiceItemViewModel(ServiceSnapshot snapshot, ServiceDecision decision, bool canSelect, string accessReason) : ObservableObject
{
    /// <summary>
    /// Passes false for canSelect and then lets SetWritable derive the real value, so the
    /// ServiceSafetyPolicy verdict and the writable flag are combined in one place.
    /// </summary>
    public ServiceItemViewModel(ServiceSnapshot snapshot, bool writable) : this(snapshot, ServiceSafetyPolicy.Evaluate(snapshot), false, "") => SetWritable(writable, "");
    public void SetWritable(bool writable, string reason)
    {
        accessReason = reason;
        CanSelect = writable && Decision.CanDisable;
        // Selection is cleared after CanSelect is updated, so a row that loses access drops out of
        // any selection and raises SelectionChanged if it was selected.
        if (!CanSelect) IsSelected = false;
        Raise(nameof(CanSelect));
        Raise(nameof(SelectionExplanation));
    }
    private bool selected;
    private bool expanded;

    public bool IsExpanded { get => expanded; set => Set(ref expanded, value); }
    /// <summary>
    /// The policy reason takes precedence over the access reason, so a service the policy blocks
    /// shows Decision.Reason even when access is also missing.
    /// </summary>
    public string SelectionExplanation => CanSelect ? Decision.Impact : $"Read-only: {(!Decision.CanDisable ? Decision.Reason : accessReason)}";
    public ServiceSnapshot Snapshot { get; } = snapshot;
    public ServiceDecision Decision { get; } = decision;
    public string Name => Snapshot.Name;
    public string DisplayName => Snapshot.DisplayName;
    public string Startup => ServiceLabels.Startup(Snapshot);
    public string State => ServiceLabels.State(Snapshot.State);
    public string Eligibility => Decision.CanDisable ? ServiceEligible : ServiceBlocked;
    /// <summary>
    /// Dependents and the metadata error are appended only when present. With no active dependents
    /// and available metadata, the text is just purpose, impact and reason separated by spaces.
    /// </summary>
    public string Details => $"{Decision.Purpose} {Decision.Impact} {Decision.Reason}{(Snapshot.ActiveDependents.Count > 0 ? $"{ServiceDependents}{string.Join(", ", Snapshot.ActiveDependents)}" : "")}{(Snapshot.MetadataAvailable ? "" : $" {Snapshot.MetadataError}")}";
    public bool CanSelect { get; private set; } = canSelect;
    public bool IsSelected
    {
        get => selected;
        set
        {
            // Set stores CanSelect && value, so a true request on a read-only row stores false.
            // The event fires only when Set returns true.
            if (Set(ref selected, CanSelect && value))
                SelectionChanged?.Invoke();
        }
    }

    public event Action? SelectionChanged;
}

public sealed class ServiceBackupViewModel : ObservableObject
{
    private bool selected;

    public ServiceBackupViewModel(ServiceBackupRecord backup, bool writable)
    {
        // Later changes to CanSelect go through SetWritable, which also raises the change
        // notification.
        CanSelect = writable && backup.State != Restored;
        Backup = backup;
    }

    public ServiceBackupRecord Backup { get; }
    public Guid Id => Backup.Id;
    public string Name => $"{Backup.Original.DisplayName} ({Backup.Original.Name})";
    public string OriginalSettings => ServiceLabels.Settings(Backup.Original);
    public string ObservedSettings => Backup.LastObserved is { } observed ? ServiceLabels.Settings(observed) : ServiceUnavailable;
    /// <summary>
    /// ServiceBackupState.Disabled is qualified because the static import of ServiceStartMode also
    /// brings a Disabled member into scope. Any state not matched by the chain shows the
    /// corrupt-backup label.
    /// </summary>
    public string State => Backup.State == ServiceBackupState.Disabled ? ServiceRestoreAvailable : Backup.State == NotPerformed ? ServiceRestoreMatches : Backup.State == RecoveryRequired ? ServiceRestoreUnsafe : Backup.State == Restored ? ServiceRestoreRestored : ServiceBackupCorrupt;
    public DateTime CreatedUtc => Backup.CreatedUtc;
    /// <summary>
    /// Every state except Restored counts as restorable, including RecoveryRequired and the corrupt
    /// fallback.
    /// </summary>
    public bool CanRestore => Backup.State != Restored;
    public bool CanSelect { get; private set; }
    public void SetWritable(bool writable)
    {
        CanSelect = writable && CanRestore;
        if (!CanSelect) IsSelected = false;
        Raise(nameof(CanSelect));
    }
    public bool IsSelected
    {
        get => selected;
        set
        {
            if (Set(ref selected, CanSelect && value))
                SelectionChanged?.Invoke();
        }
    }

    public event Action? SelectionChanged;
}

public sealed record ServiceResultViewModel(ServiceOutcome Outcome)
{
    public string Name => Outcome.Name;
    /// <summary>
    /// Disabled and Restored both show the done label, Failed shows the failed label, and any other
    /// state shows its enum name.
    /// </summary>
    public string State => Outcome.State is ServiceActionState.Disabled or ServiceActionState.Restored ? ActionStatusDone : Outcome.State == ServiceActionState.Failed ? ActionStatusFailed : Outcome.State.ToString();
    public string Observed => Outcome.Observed is { } observed ? ServiceLabels.Settings(observed) : ServiceUnavailable;
    /// <summary>
    /// A null BackupId shows the no-backup-required label instead of a GUID.
    /// </summary>
    public string Backup => Outcome.BackupId?.ToString() ?? ServiceNoBackupRequired;
    public string Message => Outcome.Message;
}
