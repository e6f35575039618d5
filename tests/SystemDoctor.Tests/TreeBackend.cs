/*
 * Keeps registry trees in an in-memory dictionary keyed by root id, so tree maintenance tests
 * never touch the real registry. ScanAsync turns each stored tree into a candidate through
 * InspectTree. Each session from OpenTree edits that same dictionary after running the caller's
 * check. ValidateRestore counts its calls.
 */
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Tests;

/// <summary>Registry trees in a dictionary, for the tree jobs (context menu, COM, uninstaller): a tree whose target lies
/// under C:\Gone\ is removable; each job gives its own target reading and restore check.</summary>
internal sealed class TreeBackend(Func<RegistryTreeSnapshot, string> target, Action<RegistryTreeSnapshot>? restoreCheck, params RegistryTreeSnapshot[] trees)
    : IRegistryBackend, IRegistryTreeBackend
{
    /// <summary>
    /// ToDictionary throws if two of the given trees share a root id.
    /// </summary>
    public Dictionary<string, RegistryTreeSnapshot> Registry { get; } = trees.ToDictionary(t => t.Root.Id);
    public int RestoreChecks { get; private set; }
    public string ProfileId => "admin";
    public RegistryAccess CheckAccess() => new(true, "");
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> e, CancellationToken token = default) =>
        Task.FromResult(new RegistryScan(DateTime.UtcNow, Registry.Values.Select(t => InspectTree(t, e)).ToArray(), []));
    public RegistryCandidate Inspect(RegistryValueSnapshot v, IReadOnlyList<string> e) => throw new IOException();
    public IRegistryValueSession Open(RegistryAddress a, bool writable) => throw new IOException();

    public RegistryCandidate InspectTree(RegistryTreeSnapshot t, IReadOnlyList<string> e)
    {
        var path = target(t);
        var gone = path.StartsWith(@"C:\Gone\");
        // Only a target under C:\Gone\ is marked MissingLocal and removable; any other path counts
        // as Present and is kept.
        return new(RegistryTreePolicy.Representative(t)!, path, gone ? RegistryTargetState.MissingLocal : RegistryTargetState.Present, gone, "") { RuleId = t.RuleId, Tree = t };
    }

    public IRegistryTreeSession OpenTree(RegistryTreeSnapshot expected, bool writable) => new Session(this, expected.Root.Id);
    /// <summary>
    /// The count rises only after restoreCheck returns, so a throwing check leaves it unchanged.
    /// </summary>
    public void ValidateRestore(RegistryTreeSnapshot expected) { restoreCheck?.Invoke(expected); RestoreChecks++; }

    private sealed class Session(TreeBackend owner, string id) : IRegistryTreeSession
    {
        public bool CommitAttempted { get; private set; }
        /// <summary>
        /// Returns null once the tree has been removed from the dictionary.
        /// </summary>
        public RegistryTreeSnapshot Read() => owner.Registry.GetValueOrDefault(id)!;
        public RegistryTreeNode ReadParent() => Read().Parent;
        /// <summary>
        /// The check runs first, so a throwing check leaves the dictionary untouched;
        /// CommitAttempted is false if the id was already gone.
        /// </summary>
        public void Remove(RegistryTreeSnapshot t, IReadOnlyList<string> e, CancellationToken c, Action check) { check(); CommitAttempted = owner.Registry.Remove(id); }
        /// <summary>
        /// Stores the snapshot passed in, not the one given to OpenTree.
        /// </summary>
        public void Restore(RegistryTreeSnapshot t, CancellationToken c, Action check) { check(); CommitAttempted = true; owner.Registry[id] = t; }
        public void Dispose() { }
    }
}
