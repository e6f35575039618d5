using SystemDoctor.Core.FileTools;

namespace SystemDoctor.Windows.StartupManagement;

/// <summary>One scan of a Startup folder: the files it holds, for the profile and at the time it was taken.</summary>
public sealed record StartupFileScan(string Folder, string ProfileId, DateTime CreatedUtc, IReadOnlyList<StartupFileEntry> Items)
{
    /// <summary>
    /// Defaults to an empty list, never null.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>One item of a Startup folder; it can be disabled when nothing protects it (Reason is empty) and it was inspected.</summary>
public sealed record StartupFileEntry(string Name, string Kind, string Path, string Target, string Scope, string Source, DateTime CreatedUtc, FileSnapshot? Snapshot, string Reason)
{
    /// <summary>
    /// Both conditions are needed: an entry with no reason but no snapshot still cannot be
    /// disabled.
    /// </summary>
    public bool CanDisable => Reason.Length == 0 && Snapshot is not null;
    public string Notice => Reason;
}
