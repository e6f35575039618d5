using System.Runtime.CompilerServices;
using static SystemDoctor.App.ViewModels.ServiceLabels;
using static SystemDoctor.Core.Services.ServiceActionState;
using static SystemDoctor.Core.Services.ServiceBackupState;
using static SystemDoctor.Core.Services.ServiceLiveState;
using static SystemDoctor.Core.Services.ServiceRunState;
using static SystemDoctor.Core.Services.ServiceStartMode;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Services;
using ServiceDecision = SystemDoctor.Core.Services.ServiceDecision;

namespace SystemDoctor.App.ViewModels;

using static Strings;
public sealed class ServiceItemViewModel(ServiceSnapshot snapshot, ServiceDecision decision, bool canSelect, string accessReason) : ObservableObject
{
    private bool selected;
    private bool expanded;

    public bool IsExpanded { get => expanded; set => Set(ref expanded, value); }
    public string SelectionExplanation => CanSelect ? Decision.Impact : $"Read-only: {(!Decision.CanDisable ? Decision.Reason : accessReason)}";
    public ServiceSnapshot Snapshot { get; } = snapshot;
    public ServiceDecision Decision { get; } = decision;
    public string Name => Snapshot.Name;
    public string DisplayName => Snapshot.DisplayName;
    public string Startup => ServiceLabels.Startup(Snapshot);
    public string State => ServiceLabels.State(Snapshot.State);
    public string Eligibility => Decision.CanDisable ? ServiceEligible : ServiceBlocked;
    public string Details => $"{Decision.Purpose} {Decision.Impact} {Decision.Reason}{(Snapshot.ActiveDependents.Count > 0 ? $"{ServiceDependents}{string.Join(", ", Snapshot.ActiveDependents)}" : "")}{(Snapshot.MetadataAvailable ? "" : $" {Snapshot.MetadataError}")}";
    public bool CanSelect { get; } = canSelect;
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

public sealed class ServiceBackupViewModel : ObservableObject
{
    private bool selected;

    public ServiceBackupViewModel(ServiceBackupRecord backup, bool writable)
    {
        CanSelect = writable && backup.State != Restored;
        Backup = backup;
    }

    public ServiceBackupRecord Backup { get; }
    public Guid Id => Backup.Id;
    public string Name => $"{Backup.Original.DisplayName} ({Backup.Original.Name})";
    public string OriginalSettings => ServiceLabels.Settings(Backup.Original);
    public string ObservedSettings => Backup.LastObserved is { } observed ? ServiceLabels.Settings(observed) : ServiceUnavailable;
    public string State => Backup.State == Available ? ServiceRestoreAvailable : Backup.State == AlreadyMatching ? ServiceRestoreMatches : Backup.State == UnsafeToRestore ? ServiceRestoreUnsafe : Backup.State == Restored ? ServiceRestoreRestored : Backup.State == ServiceBackupState.Missing ? ServiceRestoreMissing : ServiceBackupCorrupt;
    public DateTime CreatedUtc => Backup.CreatedUtc;
    public bool CanRestore => Backup.State != Restored;
    public bool CanSelect { get; }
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
    public string State => Outcome.State == Done ? ActionStatusDone : Outcome.State == Failed ? ActionStatusFailed : Outcome.State.ToString();
    public string Observed => Outcome.Observed is { } observed ? ServiceLabels.Settings(observed) : ServiceUnavailable;
    public string Backup => Outcome.BackupId?.ToString() ?? ServiceNoBackupRequired;
    public string Message => Outcome.Message;
}
