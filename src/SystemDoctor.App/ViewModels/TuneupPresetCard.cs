/*
 * A bindable card for one tuneup preset that compares a probed setting with its target value.
 * Update copies the probe's writability, picks a state message and refreshes ApplyCommand, so
 * ApplyCommand must be assigned before Update runs.
 */
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Tuneup;

namespace SystemDoctor.App.ViewModels;

public sealed class TuneupPresetCard(string id, string title, string description, string ruleId, TuneupValue target) : ObservableObject
{
    private string state = "Probe required.";
    private bool writable;
    public string Id { get; } = id;
    public string Title { get; } = title;
    public string Description { get; } = description;
    public string RuleId { get; } = ruleId;
    public TuneupValue Target { get; } = target;
    public AsyncCommand ApplyCommand { get; internal set; } = null!;
    public string State { get => state; private set => Set(ref state, value); }
    public bool Writable => writable;

    internal void Update(TuneupProbe probe)
    {
        writable = probe.Writable;
        // A probe that is not writable yields "Kept:" before current and target are ever compared.
        State = !probe.Writable ? $"Kept: {probe.Message}" : probe.Current == Target ? "Already configured." : "Ready.";
        ApplyCommand.Refresh();
    }
}
