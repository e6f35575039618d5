namespace SystemDoctor.Windows.Maintenance;

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SystemDoctor.Core.Maintenance;

/// <summary>Stops Explorer in this session while its icon and thumbnail caches are removed, and starts it again.</summary>
public sealed class ExplorerShellController : IShellController
{
    // WM_USER + 436: the taskbar's own "Exit Explorer" request; a shell that exits this way is not restarted by Windows.
    const uint ExitExplorer = 0x0400 + 436;
    const string TaskbarClass = "Shell_TrayWnd";

    [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint FindWindow(string className, string? windowName);

    [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
    static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// 1 while a lease is outstanding, 0 otherwise; changed only through Interlocked.
    /// </summary>
    int leased;

    /// <summary>
    /// Disposes the processes it looked up. True only when no explorer process runs in this
    /// session.
    /// </summary>
    public bool IsShellAbsent
    {
        get
        {
            var processes = ShellProcesses();
            foreach (var process in processes) process.Dispose();
            return processes.Count == 0;
        }
    }

    public IShellLease Acquire()
    {
        // Exchange returns the old value, so a second caller sees 1 and fails without disturbing
        // the held lease.
        if (Interlocked.Exchange(ref leased, 1) == 1) throw new InvalidOperationException("Explorer is already held by another maintenance run.");
        return new Lease(this);
    }

    public async Task<bool> EnsureRunningAsync()
    {
        // A taskbar window means a shell is already running, so nothing is started.
        if (FindWindow(TaskbarClass, null) != 0) return true;
        // The process object is disposed at once; readiness is judged by the taskbar window,
        // polled for up to 150 × 100 ms = 15 s.
        using (Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = false })) { }
        // The taskbar window appears once the new shell has started.
        for (var i = 0; i < 150; i++)
        {
            if (FindWindow(TaskbarClass, null) != 0) return true;
            await Task.Delay(100).ConfigureAwait(false);
        }
        return false;
    }

    // Explorer processes of this session (the shell and any separate folder-window processes).
    static List<Process> ShellProcesses()
    {
        using var current = Process.GetCurrentProcess();
        var found = new List<Process>();
        foreach (var process in Process.GetProcessesByName("explorer"))
        {
            if (process.SessionId == current.SessionId) found.Add(process);
            else process.Dispose();
        }
        return found;
    }

    sealed class Lease(ExplorerShellController owner) : IShellLease
    {
        public async Task StopAsync(CancellationToken token)
        {
            // With no taskbar, no exit request is posted and only the kill step below runs.
            var taskbar = FindWindow(TaskbarClass, null);
            if (taskbar != 0 && !PostMessage(taskbar, ExitExplorer, 0, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Waits up to 100 × 100 ms = 10 s for the shell to leave on its own.
            for (var i = 0; i < 100 && !owner.IsShellAbsent; i++) await Task.Delay(100, token).ConfigureAwait(false);
            // Folder windows in their own processes do not follow the taskbar out.
            foreach (var process in ShellProcesses())
            {
                using (process)
                {
                    // A process that has already exited throws InvalidOperationException and is
                    // skipped.
                    try { process.Kill(); }
                    catch (InvalidOperationException) { continue; }
                    await process.WaitForExitAsync(token).ConfigureAwait(false);
                }
            }
            // Checked again after the kills; a shell still present fails the stop.
            if (!owner.IsShellAbsent) throw new InvalidOperationException("Explorer did not stop, so no shell cache file was removed.");
        }

        /// <summary>
        /// Resetting to 0 lets a later Acquire succeed; disposing twice has the same effect as
        /// once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref owner.leased, 0);
    }
}
