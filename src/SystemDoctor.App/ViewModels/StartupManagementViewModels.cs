/*
 * Presents startup command entries and startup file entries for display and selection. Each item
 * class passes its entry's fields through as read-only properties and keeps its own selection
 * flag. When that flag changes, the item calls a callback given by its owner. The two records hold
 * detached mutation rows that carry ready-made restore commands, and file rows also carry a
 * reconcile command.
 */
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.StartupManagement;
using SystemDoctor.Windows.StartupManagement;

namespace SystemDoctor.App.ViewModels;

/// <summary>Startup command entry presentation.</summary>
public sealed class StartupManagerItem : ObservableObject
{
    /// <summary>
    /// Supplied by the owner and called from the IsSelected setter; it is not null-checked, so a
    /// null callback throws on the first selection change.
    /// </summary>
    private readonly Action changed;
    private bool selected;
    public StartupManagerItem(StartupEntry entry, Action changed) { this.changed = changed; Entry = entry; }
    public StartupEntry Entry { get; }
    public string Name => Entry.Name;
    public string Command => Entry.Command;
    public string Notice => Entry.Notice;
    public string EnabledState => Entry.EnabledState;
    /// <summary>
    /// Read from the entry's original address, not from the entry itself.
    /// </summary>
    public string Location => Entry.Original.Address.DisplayPath;
    public bool CanDisable => Entry.CanDisable;
    /// <summary>
    /// The callback runs only when Set returns true, so assigning the current value again does not
    /// notify the owner.
    /// </summary>
    public bool IsSelected { get => selected; set { if (Set(ref selected, value)) changed(); } }
}

/// <summary>A detached startup mutation row, including its exact restore command.</summary>
public sealed record StartupOriginalRow(string Name, string Original, string Command, string State, string Message, AsyncCommand RestoreCommand)
{
    /// <summary>
    /// Id and SavedUtc are init-only, outside the positional constructor, so callers set them with
    /// an object initializer; they still take part in record equality.
    /// </summary>
    public Guid Id { get; init; }
    public DateTime SavedUtc { get; init; }
}

/// <summary>Startup file entry presentation.</summary>
public sealed class StartupFileItem : ObservableObject
{
    private readonly Action changed;
    private bool selected;
    public StartupFileItem(StartupFileEntry entry, Action changed) { this.changed = changed; Entry = entry; }
    public StartupFileEntry Entry { get; }
    public string Name => Entry.Name;
    /// <summary>
    /// Unlike the command item, the location is simply the entry's Path.
    /// </summary>
    public string Location => Entry.Path;
    public string Notice => Entry.Notice;
    public bool CanDisable => Entry.CanDisable;
    public bool IsSelected { get => selected; set { if (Set(ref selected, value)) changed(); } }
}

/// <summary>A detached startup file mutation row, including exact restore and reconciliation commands.</summary>
public sealed record StartupFileOriginalRow(string Name, string Original, string State, string Message, AsyncCommand RestoreCommand, AsyncCommand ReconcileCommand)
{
    /// <summary>
    /// Set through an initializer, like the command row's Id and SavedUtc.
    /// </summary>
    public Guid Id { get; init; }
    public DateTime SavedUtc { get; init; }
}
