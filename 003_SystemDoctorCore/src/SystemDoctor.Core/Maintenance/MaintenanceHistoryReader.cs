using System.Text.Json;

namespace SystemDoctor.Core.Maintenance;

public sealed record MaintenanceHistoryRead(IReadOnlyList<MaintenanceRecord> Entries, IReadOnlyList<string> Warnings, bool Truncated);
