/*
 * Exposes the current user's recent-document lists to the registry pages as removable groups. A
 * scan builds a list of candidate keys and reads each one as a group through
 * CurrentUserRegistryBackend. Only groups with values the policy would remove are kept, and an
 * Office list that names an excluded document is kept whole. Access is refused while the ready
 * delegate returns false. Single-value operations are always refused, and group sessions open only
 * for recent-history rules.
 */
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;

namespace SystemDoctor.Windows.RecentHistory;

/// <summary>
/// The current user's recently-used lists (Explorer RecentDocs, the common dialogs' OpenSave and LastVisited lists, Office File
/// and Place MRU): each key is one group that RecentHistoryPolicy cleans, read and changed through the Registry page's backend.
/// </summary>
public sealed class RecentHistoryRegistryBackend : IRegistryBackend, IRegistryGroupBackend
{
    private readonly CurrentUserRegistryBackend user = new();
    /// <summary>
    /// Checked on every CheckAccess; false reports the Busy message without touching the registry.
    /// </summary>
    private readonly Func<bool> ready;
    private readonly Func<IReadOnlyList<string>> exclusions;

    public RecentHistoryRegistryBackend(Func<bool> ready, Func<IReadOnlyList<string>> exclusions) => (this.ready, this.exclusions) = (ready, exclusions);

    public string ProfileId => user.ProfileId;

    public RegistryAccess CheckAccess() => ready() ? user.CheckAccess() : new(false, RegistryMessages.Busy);

    /// <summary>
    /// The caller's exclusions are combined with the exclusions delegate's result, taken when
    /// ScanAsync is called.
    /// </summary>
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) =>
        Task.Run(() => Scan([.. exclusions, .. this.exclusions()], token), token);

    private static RegistryScan Scan(IReadOnlyList<string> excluded, CancellationToken token)
    {
        var items = new List<RegistryCandidate>();
        var warnings = new List<string>();
        // An expected registry error while listing subkeys becomes a warning and an empty list, so
        // one absent key does not stop the scan.
        string[] Children(string path)
        {
            try { return CurrentUserRegistryBackend.Subkeys(path); }
            catch (Exception error) when (RegistryErrors.Expected(error)) { warnings.Add(error.Message); return []; }
        }
        var dialogs = $@"{RecentHistoryPolicy.DialogRoot}\OpenSavePidlMRU";
        var keys = new List<string> { RecentHistoryPolicy.ExplorerRoot, dialogs, $@"{RecentHistoryPolicy.DialogRoot}\LastVisitedPidlMRU" };
        keys.AddRange(Children(RecentHistoryPolicy.ExplorerRoot).Select(k => $@"{RecentHistoryPolicy.ExplorerRoot}\{k}"));
        keys.AddRange(Children(dialogs).Select(k => $@"{dialogs}\{k}"));
        // Each Office version and app adds its own File MRU and Place MRU pair, plus a pair per
        // User MRU subkey; e.g. a root with two User MRU ids yields six keys.
        foreach (var version in RecentHistoryPolicy.OfficeVersions)
            foreach (var app in RecentHistoryPolicy.OfficeApps)
            {
                var root = $@"{RecentHistoryPolicy.OfficeRoot}\{version}\{app}";
                var places = new List<string> { root };
                places.AddRange(Children(root + @"\User MRU").Select(id => $@"{root}\User MRU\{id}"));
                keys.AddRange(places.SelectMany(p => new[] { p + @"\File MRU", p + @"\Place MRU" }));
            }
        foreach (var path in keys.Where(RecentHistoryPolicy.IsKey))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var group = CurrentUserRegistryBackend.ReadGroup(RecentHistoryPolicy.RuleFor(path), [path], null);
                // A group that reads as null, or has no values RemovedValues returns, is skipped;
                // that is why group! below is never null.
                var removed = group?.Keys.SelectMany(RecentHistoryPolicy.RemovedValues).ToArray() ?? [];
                if (removed.Length == 0) continue;
                // In the check below a decoded value such as x*D:\Plans\a.docx is tested as
                // D:\Plans\a.docx; one excluded match makes the whole group non-removable.
                var candidate = RegistryRules.GroupCandidate(group!);
                // Office entries name their document in their data after '*': a list holding an excluded document is kept whole.
                items.Add(RecentHistoryPolicy.IsOffice(path) && removed.Select(RegistryPolicy.Decode).Any(text => text.IndexOf('*') is var star && star >= 0 && CleanupPolicy.IsExcluded(text[(star + 1)..], excluded))
                    ? candidate with { CanRemove = false, Reason = RegistryMessages.OutsideScanTitle }
                    : candidate with { Reason = candidate.CanRemove ? "Saved history; removing it forgets these entries." : candidate.Reason });
            }
            catch (Exception error) when (RegistryErrors.Expected(error)) { warnings.Add(error.Message); }
        }
        return new(DateTime.UtcNow, items, warnings);
    }

    /// <summary>
    /// Single values are never inspected here; they come back Unknown and not removable.
    /// </summary>
    public RegistryCandidate Inspect(RegistryValueSnapshot value, IReadOnlyList<string> exclusions) =>
        new(value, "", RegistryTargetState.Unknown, false, RegistryMessages.RuleUnsupported);

    public IRegistryValueSession Open(RegistryAddress address, bool writable) => throw new IOException(RegistryMessages.RuleUnsupported);

    public IRegistryGroupSession OpenGroup(RegistryGroupSnapshot expected, bool writable) =>
        RecentHistoryPolicy.IsRule(expected.RuleId) ? user.OpenGroup(expected, writable) : throw new IOException(RegistryMessages.GroupUnsupported);
}
