/*
 * Turns two successive readings of one process or of whole-system cumulative times into CPU
 * percentages, and decodes one boolean from a raw storage descriptor buffer. Each calculation
 * returns an Unknown status or null rather than a number when its inputs are inconsistent. The
 * records carry the samples, the per-process results and a snapshot that combines them with
 * storage and restart details.
 */
using System;
using System.Collections.Generic;

namespace SystemDoctor.Core.Tuneup;
/// Delta calculators and identity rules. Reuse, invalid calls, and backward-moving cumulative timers return Unknown with a reason.
public static class ResourceDelta {
    public static ResourceProcessDelta Calculate(ResourceProcessSample first, ResourceProcessSample second, long frequency, int logicalProcessors) {
        // Unknown results keep the second sample's identity and working set, with no CPU figure
        // and zero elapsed time.
        ResourceProcessDelta Unknown(string reason) => new(second.Pid, second.StartedUtcTicks, second.Name, null, second.WorkingSetBytes, 0, reason);
        if (first.Pid != second.Pid) return Unknown("PID changed");
        // A matching PID with a different start time means the PID now names another process, so
        // the two readings cannot be compared.
        if (first.StartedUtcTicks != second.StartedUtcTicks) return Unknown("PID changed");
        if (frequency <= 0) return Unknown("timestamp frequency unavailable");
        if (logicalProcessors <= 0) return Unknown("timestamp frequency unavailable");
        if (first.Timestamp < 0) return Unknown("timestamp frequency unavailable");
        if (second.Timestamp <= first.Timestamp) return Unknown("timestamp frequency unavailable");
        if (first.CpuTicks < 0) return Unknown("negative first CPU time");
        if (second.CpuTicks < first.CpuTicks) return Unknown("negative first CPU time");
        // Stopwatch ticks divided by their frequency give wall-clock seconds between the reads.
        var seconds = (second.Timestamp - first.Timestamp) / (double)frequency;
        // CPU ticks are 100 ns units, so dividing by 10,000,000 gives CPU seconds. Example:
        // 5,000,000 ticks over 1.0 s on 4 logical processors gives 100 × 0.5 / 1 / 4 = 12.5%.
        var cpu = 100.0 * (second.CpuTicks - first.CpuTicks) / 10_000_000.0 / seconds / logicalProcessors;
        // Results outside 0 to 100, or not finite, are reported as Unknown rather than clamped.
        if (!double.IsFinite(cpu)) return Unknown("non-finite CPU calculation");
        if (cpu < 0) return Unknown("non-finite CPU calculation");
        if (cpu > 100) return Unknown("non-finite CPU calculation");
        return new(second.Pid, second.StartedUtcTicks, second.Name, cpu, second.WorkingSetBytes, seconds * 1000.0, "calculated");
    }
    public static double? SystemCpu(ResourceSystemSample first, ResourceSystemSample second) {
        if (first.Idle < 0 || first.Kernel < 0 || first.User < 0) return null;
        if (second.Idle < first.Idle || second.Kernel < first.Kernel || second.User < first.User) return null;
        // Kernel time already includes idle time, so kernel plus user is the whole elapsed time.
        var total = (double)(second.Kernel - first.Kernel) + (double)(second.User - first.User);
        var idle = second.Idle - first.Idle;
        if (total <= 0 || idle > total) return null;
        // Example: kernel delta 600, user 400 and idle 250 give 100 × (1000 − 250) / 1000 = 75%
        // busy.
        return 100.0 * (total - idle) / total;
    }
}
/// One process read: CPU ticks in 100 ns units, Timestamp in Stopwatch ticks.
public sealed record ResourceProcessSample(int Pid, long StartedUtcTicks, string Name, long CpuTicks, long WorkingSetBytes, long Timestamp);
/// Cumulative system times as GetSystemTimes gives them (kernel time includes idle time).
public sealed record ResourceSystemSample(long Idle, long Kernel, long User);
public sealed record ResourceProcessDelta(int Pid, long StartedUtcTicks, string Name, double? CpuPercent, long WorkingSetBytes, double ElapsedMilliseconds, string Status);
public sealed record StorageDescriptorFlag(bool? Value, string Status);

public static class StorageDescriptor {
    public static StorageDescriptorFlag DecodeFlag(byte[] bytes, int returned) {
        // The header needs 12 bytes: version at offset 0, size at 4 and the boolean at 8, read in
        // machine byte order.
        if (returned < 12 || returned > bytes.Length) return new(null, "Unknown: truncated descriptor.");
        var version = BitConverter.ToUInt32(bytes, 0);
        var size = BitConverter.ToUInt32(bytes, 4);
        // Example: version 12, size 12, returned 12 and byte 8 equal to 1 give true with
        // "Available". A boolean byte above 1 falls through to Unknown.
        if (version >= 12 && version <= size && version <= returned && size >= 12 && size <= returned && bytes[8] <= 1) return new(bytes[8] != 0, "Available");
        return new(null, "Unknown: unsupported or malformed descriptor header/BOOLEAN.");
    }
}
public sealed record RestartIndicator(string Name, string State, string Reason);
public sealed record StorageCapability(string Volume, StorageDescriptorFlag DeviceTrim, StorageDescriptorFlag SeekPenalty);
public sealed record TuneupResourceSnapshot(DateTimeOffset CapturedUtc, int LogicalProcessors, double CpuIntervalMilliseconds, double? SystemCpuPercent, IReadOnlyList<ResourceProcessDelta> Processes, int FirstInaccessible, int SecondInaccessible, int NewOrReusedProcesses, int ExitedOrReusedProcesses, IReadOnlyList<string> Warnings);
