namespace SystemDoctor.Core.Inventory;

/// <summary>Immutable partial-success result with warnings.</summary>
public sealed record InventoryResult<T>(
    IReadOnlyList<T> Items,
    IReadOnlyList<string> Warnings);
