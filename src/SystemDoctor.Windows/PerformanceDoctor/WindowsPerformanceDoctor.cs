/*
 * Measures system performance over roughly six seconds and returns a report without changing
 * anything. CheckAsync loops six times. Each pass reads the system volume's disk counters, waits
 * through the Tune-up sampler's one-second resource sample, reads the counters again and then
 * physical memory, and turns the two counter reads into busy percent, throughput and queue depth.
 * Each sample is reported as soon as it is built. Afterwards the volume's capacity is read, and
 * every sample's resource warnings are merged into one deduplicated list.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.PerformanceDoctor;
using SystemDoctor.Windows.Tuneup;

namespace SystemDoctor.Windows.PerformanceDoctor;

/// <summary>
/// The Performance doctor's check: six one-second samples, each the Tune-up sampler's process and system-time delta,
/// the physical memory load, and the operating-system volume's disk counters read before and after; then that
/// volume's free and total bytes. Nothing is written or sent.
/// </summary>
public sealed class WindowsPerformanceDoctor
{
    private const int SampleCount = 6;
    private const uint DiskPerformanceCode = 0x00070020, ShareReadWrite = 3, OpenExisting = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    // DISK_PERFORMANCE: times and QueryTime in 100 ns units.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DiskCounters
    {
        public long BytesRead, BytesWritten, ReadTime, WriteTime, IdleTime;
        public uint ReadCount, WriteCount, QueueDepth, SplitCount;
        public long QueryTime;
        public uint StorageDeviceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string StorageManagerName;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, nint input, int inputSize, out DiskCounters output, int outputSize, out int returned, nint overlapped);

    /// <summary>Takes the samples; each is reported to <paramref name="progress"/> as it is taken.</summary>
    public async Task<PerformanceReport> CheckAsync(IProgress<PerformanceSample>? progress, CancellationToken token)
    {
        var started = DateTimeOffset.UtcNow;
        var warnings = new List<string>();
        // The root of the system directory, e.g. C:\Windows\system32 gives C:\; every disk reading
        // and the capacity use this volume.
        var volume = Path.GetPathRoot(Environment.SystemDirectory)!;
        var samples = new List<PerformanceSample>();
        for (var i = 0; i < SampleCount; i++)
        {
            // Reading the counters on both sides of the one-second resource sample makes the disk
            // figures cover the same interval; a failed read yields null plus a warning.
            var before = Disk(volume, warnings);
            var resources = await WindowsTuneupDiagnostics.SampleResourcesAsync(TimeSpan.FromSeconds(1), token);
            var after = Disk(volume, warnings);
            // GlobalMemoryStatusEx needs Length set to the structure size before the call.
            var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            var memoryRead = GlobalMemoryStatusEx(ref memory);
            if (!memoryRead) Warn(warnings, "Memory status was unavailable: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            double? busy = null, bytesPerSecond = null, queue = null;
            // All three disk figures stay null unless both reads succeeded and QueryTime advanced.
            if (before is { } a && after is { } b && b.QueryTime > a.QueryTime)
            {
                // Time and idle deltas are both in 100 ns units: elapsed 10,000,000 (one second)
                // with idle 2,500,000 gives busy 100 × 7,500,000 / 10,000,000 = 75%.
                var elapsed = (double)(b.QueryTime - a.QueryTime);
                var idle = b.IdleTime - a.IdleTime;
                if (idle >= 0 && idle <= elapsed) busy = 100.0 * (elapsed - idle) / elapsed; // a counter that moved back (wrapped or reset) leaves the reading out
                var bytes = b.BytesRead + b.BytesWritten - a.BytesRead - a.BytesWritten;
                // Dividing elapsed by 10,000,000 gives seconds, so 5,000,000 bytes over elapsed
                // 10,000,000 is 5,000,000 bytes per second; a negative delta leaves it null.
                if (bytes >= 0) bytesPerSecond = bytes / (elapsed / 10_000_000.0);
                // Queue depth is the instant value from the second read, not a delta.
                queue = b.QueueDepth;
            }
            var sample = new PerformanceSample(resources, memoryRead ? (long)memory.TotalPhys : null, memoryRead ? (long)memory.AvailPhys : null, busy, bytesPerSecond, queue);
            samples.Add(sample);
            progress?.Report(sample);
        }
        long? free = null, total = null;
        // Capacity is read once after sampling; an IO or access failure leaves both sizes null
        // with a warning.
        try { var drive = new DriveInfo(volume); (free, total) = (drive.AvailableFreeSpace, drive.TotalSize); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { warnings.Add($"{volume} capacity was unavailable: {error.Message}"); }
        foreach (var warning in samples.SelectMany(s => s.Resources.Warnings)) Warn(warnings, warning);
        return new PerformanceReport(started, DateTimeOffset.UtcNow, samples, free, total, warnings);
    }

    /// <summary>
    /// Adds a warning only if the same text is not already listed, so a failure repeated in all six
    /// samples appears once.
    /// </summary>
    private static void Warn(List<string> warnings, string warning) { if (!warnings.Contains(warning)) warnings.Add(warning); }

    /// <summary>IOCTL_DISK_PERFORMANCE on the volume (FILE_ANY_ACCESS, so the handle needs no access rights).</summary>
    private static DiskCounters? Disk(string volume, List<string> warnings)
    {
        // A root such as C:\ opens as the device \\.\C:; the handle is closed when Disk returns.
        using var device = CreateFile(@"\\.\" + volume.TrimEnd('\\'), 0, ShareReadWrite, 0, OpenExisting, 0, 0);
        if (!device.IsInvalid && DeviceIoControl(device, DiskPerformanceCode, 0, 0, out var counters, Marshal.SizeOf<DiskCounters>(), out _, 0)) return counters;
        // The message comes from the last Win32 error, from whichever of CreateFile or
        // DeviceIoControl failed.
        Warn(warnings, $"Disk counters for {volume} were unavailable: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
        return null;
    }
}
