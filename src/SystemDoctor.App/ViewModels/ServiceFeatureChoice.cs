/*
 * Turns service snapshots and a writable flag into installed, choosable and status values for one
 * feature the user can tick; Update recomputes these and raises their notifications, and ticking
 * raises Changed.
 */
using System.Collections.Generic;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Services;

namespace SystemDoctor.App.ViewModels;

public sealed class ServiceFeatureChoice : ObservableObject
{
    bool selected;
    bool installed;
    bool canChoose;
    string status = "Not installed";
    public ServiceFeatureChoice(string id, string title, string question, string impact, IReadOnlyList<string> names)
    {
        Id = id; Title = title; Question = question; Impact = impact; Names = names;
    }
    public string Id { get; }
    public string Title { get; }
    public string Question { get; }
    public string Impact { get; }
    public IReadOnlyList<string> Names { get; }
    /// <summary>
    /// Changed fires only when Set reports that the value really changed.
    /// </summary>
    public bool IsSelected { get => selected; set { if (Set(ref selected, value)) Changed?.Invoke(); } }
    public bool IsInstalled => installed;
    public bool CanChoose => canChoose;
    public string Status => status;
    internal event System.Action? Changed;
    public void Update(ServiceSnapshot[] snapshots, bool writable)
    {
        installed = snapshots.Length > 0;
        // Needs writable, at least one snapshot the policy lets be disabled, and no snapshot that
        // blocks it; one already-off plus one disableable snapshot gives true, while an empty
        // array gives false.
        canChoose = writable && snapshots.Any(s => ServiceSafetyPolicy.Evaluate(s).CanDisable) && snapshots.All(s => AlreadyOff(s) || ServiceSafetyPolicy.Evaluate(s).CanDisable);
        // The order matters: a set that is all off shows "Already off" even when it cannot be
        // chosen.
        status = !installed ? "Not installed" : snapshots.All(AlreadyOff) ? "Already off" : canChoose ? "Can be turned off" : "Kept as it is";
        // Goes through the setter, so Changed still fires when a selection is cleared.
        if (!canChoose) IsSelected = false;
        Raise(nameof(IsInstalled)); Raise(nameof(CanChoose)); Raise(nameof(Status));
    }
    internal static bool AlreadyOff(ServiceSnapshot s) => s.MetadataAvailable && s.StartMode == ServiceStartMode.Disabled && s.State == ServiceRunState.Stopped;
}
