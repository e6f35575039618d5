namespace SystemDoctor.Core.Tuneup;

/// <summary>Boundary for exactly UserChoiceLatest\ProgId and the profile-owned fixed MaxAllCores.</summary>
public interface ITuneupBackend
{
    string Identity { get; }
    TuneupProbe Probe(string rule);
    /// <summary>
    /// Takes the expected value beside the target, with the same rule key Probe uses.
    /// </summary>
    void CompareExchange(string rule, TuneupValue expected, TuneupValue target);
}
