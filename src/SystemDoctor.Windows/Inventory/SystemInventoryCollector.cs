using System.Runtime.InteropServices;
using SystemDoctor.Core.Inventory;

namespace SystemDoctor.Windows.Inventory;

// The Overview page's reads: the machine summary here; the startup, service, registry and shortcut lists come from
// the job backends that already read them.
public sealed partial class SystemInventoryCollector
{
    /// <summary>
    /// Runs on the thread pool. The CPU figure needs two samples 500 ms apart, so a call takes at
    /// least half a second.
    /// </summary>
    public Task<SystemOverview> ReadOverviewAsync(CancellationToken token) => Task.Run(async () =>
    {
        // GlobalMemoryStatusEx requires Length to hold the struct size before the call.
        var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref memory)) throw new System.ComponentModel.Win32Exception();
        // Disk figures are for the drive holding the system directory.
        var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
        double? cpu = null;
        if (GetSystemTimes(out var idle, out var kernel, out var user))
        {
            await Task.Delay(500, token);
            // Kernel time includes idle, so busy = 1 - idle delta / (kernel + user delta). For
            // example, idle 300, kernel 800, user 200 gives 1 - 300/1000 = 70%. A zero delta
            // leaves cpu null.
            if (GetSystemTimes(out var idle2, out var kernel2, out var user2) && kernel2 + user2 - kernel - user > 0)
                cpu = 100.0 * (1 - (double)(idle2 - idle) / (kernel2 + user2 - kernel - user));
        }
        return new SystemOverview(RuntimeInformation.OSDescription, (long)memory.TotalPhys, (long)memory.AvailPhys,
            drive.TotalSize, drive.AvailableFreeSpace, drive.Name, cpu, Environment.ProcessorCount);
    }, token);

    /// <summary>
    /// Field order and widths must match the native MEMORYSTATUSEX layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus buffer);

    // Idle, kernel (which includes idle) and user time as FILETIME counts.
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
}
