/*
 * Declares the HtmlHelp backend and its session. The backend checks access, scans with exclusions
 * while reporting coverage, inspects a snapshot into a candidate and validates a snapshot for
 * restore. Open then returns a session for one address, either writable or not.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>Exact stable HtmlHelp locations supplied by the verified platform backend profile.</summary>
public interface IHelpFilesBackend
{
    string ProfileId { get; }
    bool FixtureMode { get; }
    RegistryAccess CheckAccess();
    RegistryScan Scan(IReadOnlyList<string> exclusions, IProgress<RegistryCoverage> progress, CancellationToken token);
    RegistryCandidate Inspect(HelpFilesSnapshot snapshot, IReadOnlyList<string> exclusions);
    void ValidateRestore(HelpFilesSnapshot snapshot);
    IHelpFilesSession Open(RegistryAddress address, bool writable);
}

public interface IHelpFilesSession : IDisposable
{
    bool CommitAttempted { get; }
    HelpFilesSnapshot Read();
    /// <summary>
    /// Remove takes the original snapshot and exclusions; Restore takes only the original; both
    /// also take a token and a validation callback.
    /// </summary>
    void Remove(HelpFilesSnapshot original, IReadOnlyList<string> exclusions, CancellationToken token, Action validate);
    void Restore(HelpFilesSnapshot original, CancellationToken token, Action validate);
}
