/*
 * Immutable records that carry one system snapshot (memory, drive and processor figures) and lists
 * of startup entries, services and registry findings, each giving its state as text.
 */
namespace SystemDoctor.Core.Inventory;

/// <summary>
/// CpuPercent is nullable, so a snapshot can hold no processor reading.
/// </summary>
public sealed record SystemOverview(string OperatingSystem, long MemoryTotal, long MemoryAvailable, long DriveTotal, long DriveFree, string DriveName, double? CpuPercent, int LogicalProcessors);

public sealed record StartupEntry(string Name, string Source, string Command, string TargetState);

public sealed record ServiceEntry(string Name, string DisplayName, string State, string StartupType, string Protection);

public sealed record RegistryFinding(string Area, string Location, string ValueName, string Target, string State);
