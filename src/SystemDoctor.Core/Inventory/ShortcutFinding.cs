namespace SystemDoctor.Core.Inventory;

/// <summary>Shortcut integrity finding.</summary>
public sealed record ShortcutFinding(string Path, string Target, string State);
