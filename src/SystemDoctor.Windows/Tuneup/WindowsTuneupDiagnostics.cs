/*
 * Takes a read-only health snapshot. CaptureAsync first samples resources over one second, then
 * reads three registry restart indicators, then queries TRIM and seek-penalty descriptors for each
 * fixed, ready volume. SampleResourcesAsync takes a system-times sample and a process sample,
 * waits, then repeats both, and matches processes by PID to build per-process deltas. Failures
 * become values instead of exceptions: a failed system-times call gives -1 fields, unreadable
 * processes are counted and warned about, and registry or device errors become Unknown states
 * carrying the error message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Tuneup;

namespace SystemDoctor.Windows.Tuneup;

/// <summary>
/// The read-only diagnostics snapshot: two process and system-time samples, the restart indicators Windows keeps in the
/// registry, and each fixed volume's TRIM and seek-penalty descriptors. Nothing is written or sent.
/// </summary>
public static class WindowsTuneupDiagnostics
{
    /// <summary>
    /// Share mode 3 lets other handles keep reading and writing the volume while this one is open;
    /// disposition 3 opens only a device that already exists.
    /// </summary>
    private const uint QueryProperty = 0x002D1400, ShareReadWrite = 3, OpenExisting = 3;
    private const int SeekPenaltyProperty = 7, TrimProperty = 8;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, int[] input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    public static async Task<TuneupDiagnosticsSnapshot> CaptureAsync()
    {
        // The interval is one second and cannot be cancelled, so every snapshot waits for it
        // before the registry and storage reads run.
        var resources = await SampleResourcesAsync(TimeSpan.FromSeconds(1), CancellationToken.None);
        return new(resources, RestartIndicators(), StorageCapabilities());
    }

    /// <summary>Samples every process and the system times twice, <paramref name="interval"/> apart (the Performance doctor takes its samples here too).</summary>
    public static async Task<TuneupResourceSnapshot> SampleResourcesAsync(TimeSpan interval, CancellationToken token)
    {
        // Both passes share this set, so a process denied in each pass yields a single warning;
        // ordinal sorting fixes the order of the warnings.
        var denied = new SortedSet<string>(StringComparer.Ordinal);
        // Each system sample is paired with a Stopwatch tick taken beside it, so the measured
        // interval covers the delay plus the first process enumeration.
        var (firstSystem, firstTime) = (SystemTimes(), Stopwatch.GetTimestamp());
        var first = Processes(denied, out var firstInaccessible);
        await Task.Delay(interval, token);
        var (secondSystem, secondTime) = (SystemTimes(), Stopwatch.GetTimestamp());
        var second = Processes(denied, out var secondInaccessible);
        var processors = Environment.ProcessorCount;
        // Only PIDs present in both samples get a delta, and the first sample is looked up by PID
        // alone.
        var deltas = second.Values.Where(s => first.ContainsKey(s.Pid))
            .Select(s => ResourceDelta.Calculate(first[s.Pid], s, Stopwatch.Frequency, processors)).ToArray();
        // Two samples are the same process only when both PID and start time match; a PID reused
        // by a new process fails this test.
        bool Same(Dictionary<int, ResourceProcessSample> other, ResourceProcessSample s) => other.TryGetValue(s.Pid, out var o) && o.StartedUtcTicks == s.StartedUtcTicks;
        var warnings = denied.ToList();
        var systemCpu = ResourceDelta.SystemCpu(firstSystem, secondSystem);
        if (systemCpu is null) warnings.Add("System CPU time was unavailable.");
        // Elapsed milliseconds from Stopwatch ticks: at a frequency of 10,000,000, a gap of
        // 10,050,000 ticks gives 1005 ms. The two counts are second-sample processes with no match
        // in the first, then first-sample processes with no match in the second.
        return new(DateTimeOffset.UtcNow, processors, (secondTime - firstTime) * 1000.0 / Stopwatch.Frequency, systemCpu, deltas,
            firstInaccessible, secondInaccessible, second.Values.Count(s => !Same(first, s)), first.Values.Count(s => !Same(second, s)), warnings);
    }

    /// <summary>
    /// A failed call gives all three times as -1 instead of throwing, and ResourceDelta.SystemCpu
    /// receives that sample unchanged.
    /// </summary>
    private static ResourceSystemSample SystemTimes() =>
        GetSystemTimes(out var idle, out var kernel, out var user) ? new(idle, kernel, user) : new(-1, -1, -1);

    private static Dictionary<int, ResourceProcessSample> Processes(ISet<string> denied, out int inaccessible)
    {
        var samples = new Dictionary<int, ResourceProcessSample>();
        inaccessible = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // StartTime and TotalProcessorTime throw for protected or already exited
                    // processes; each sample records its own timestamp beside its CPU time.
                    samples[process.Id] = new(process.Id, process.StartTime.ToUniversalTime().Ticks, process.ProcessName,
                        process.TotalProcessorTime.Ticks, process.WorkingSet64, Stopwatch.GetTimestamp());
                }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Every unreadable process is counted, but only a Win32Exception adds a named
                    // warning; a process that exited mid-enumeration is counted silently.
                    inaccessible++;
                    if (error is Win32Exception) denied.Add($"Process access denied: PID {process.Id}");
                }
            }
        }
        return samples;
    }

    private static IReadOnlyList<RestartIndicator> RestartIndicators()
    {
        // The 64-bit view is opened explicitly, so a 32-bit process reads the native keys and not
        // the redirected ones.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        bool Exists(string path)
        {
            using var key = machine.OpenSubKey(path);
            return key is not null;
        }
        // A registry access error makes only this indicator Unknown, with the error message as its
        // reason, so the other indicators are still read.
        RestartIndicator Indicator(string name, string reason, Func<bool> pending)
        {
            try { return new(name, pending() ? "Restart pending" : "Not pending", reason); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return new(name, "Unknown", error.Message);
            }
        }
        return
        [
            Indicator("Component servicing", "Windows component servicing waits for a restart.",
                () => Exists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")),
            Indicator("Windows Update", "Installed updates wait for a restart.",
                () => Exists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")),
            Indicator("File renames", "Files are queued to be replaced when Windows starts.", () =>
            {
                using var key = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
                // Pending only when the value is a non-empty string array; a missing key, a
                // missing value or an empty list all read as Not pending.
                return key?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 };
            })
        ];
    }

    /// <summary>
    /// The trailing backslash is trimmed, so C:\ becomes C: and Descriptor opens \\.\C:.
    /// </summary>
    private static IReadOnlyList<StorageCapability> StorageCapabilities() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name.TrimEnd('\\'))
            .Select(volume => new StorageCapability(volume, Descriptor(volume, TrimProperty), Descriptor(volume, SeekPenaltyProperty))).ToArray();

    /// <summary>IOCTL_STORAGE_QUERY_PROPERTY, standard query, on the volume; the descriptor is decoded by the Core.</summary>
    private static StorageDescriptorFlag Descriptor(string volume, int property)
    {
        // Desired access 0 requests no read or write rights; the handle serves only the property
        // query and is disposed when Descriptor returns.
        using var device = CreateFile(@"\\.\" + volume, 0, ShareReadWrite, 0, OpenExisting, 0, 0);
        if (device.IsInvalid) return new(null, "Unknown: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        var output = new byte[12];
        // The input ints are the property id, query type 0 and a zeroed third field, 12 bytes in
        // all; the output buffer and the byte count actually returned both go to the Core decoder.
        return DeviceIoControl(device, QueryProperty, [property, 0, 0], 12, output, output.Length, out var returned, 0)
            ? StorageDescriptor.DecodeFlag(output, returned)
            : new(null, "Unknown: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
    }
}
