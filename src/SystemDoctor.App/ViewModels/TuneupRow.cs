/*
 * One row of the tune-up list: a rule, its latest probe, the values the user can pick and whether
 * the row is selected. Current renders the probed value through FormatValue, and UpdateProbe
 * replaces the probe after a re-read and raises change notices for both Probe and Current.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Tuneup;

namespace SystemDoctor.App.ViewModels;

[SupportedOSPlatform("windows")]
public sealed record TuneupChoice(string Label, TuneupValue Value);

[SupportedOSPlatform("windows")]
public sealed class TuneupRow : ObservableObject
{
    private bool selected;
    private TuneupChoice? target;
    private TuneupProbe? probe;
    public required TuneupRule Rule { get; init; }
    /// <summary>
    /// Being required, Probe is set at init, which is why the getter can use the null-forgiving
    /// operator.
    /// </summary>
    public required TuneupProbe Probe { get => probe!; init => probe = value; }
    internal void UpdateProbe(TuneupProbe next) { probe = next; Raise("Probe"); Raise(nameof(Current)); }
    public required IReadOnlyList<TuneupChoice> Choices { get; init; }
    public bool IsSelected { get => selected; set => Set(ref selected, value); }
    public TuneupChoice? Target { get => target; set => Set(ref target, value); }
    public string Current => FormatValue(Rule.Id, Probe.Current);
    /// <summary>
    /// Missing values show "(not set)". NetworkThrottlingIndex maps DWORD 0 to "Off" and anything
    /// else to "On". HardwareSchedMode and rules starting with SystemResponsiveness map DWORD 1 to
    /// "Enabled" and anything else to "Disabled", so Dword(2) shows "Disabled". Every other rule
    /// uses Display.
    /// </summary>
    public static string FormatValue(string rule, TuneupValue value) =>
        !value.Exists ? "(not set)"
            : rule == "NetworkThrottlingIndex" ? value == TuneupValue.Dword(0) ? "Off" : "On"
                : rule == "HardwareSchedMode" || rule.StartsWith("SystemResponsiveness", System.StringComparison.Ordinal) ? value == TuneupValue.Dword(1) ? "Enabled" : "Disabled"
                : value.Display;
}
