/*
 * Scans and changes Windows services. WindowsServiceBackend enumerates the installed services,
 * opens a read-only session for each and collects its snapshot, turning expected failures into an
 * Unavailable entry plus a warning instead of ending the scan. A WindowsServiceSession holds an
 * SCM connection, a service handle and a ServiceController for one service: configuration comes
 * from QueryServiceConfig and QueryServiceConfig2, status and dependents from the controller.
 * Every change rereads the service and requires it to match the caller's snapshot before acting.
 * Sessions own native handles and must be disposed.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Services;
using ServiceStartMode = SystemDoctor.Core.Services.ServiceStartMode;

namespace SystemDoctor.Windows.Services;

/// <summary>Reads and changes Windows services through the Service Control Manager.</summary>
public sealed class WindowsServiceBackend : IServiceBackend
{
    /// <summary>
    /// Machine GUID, read from the registry on first use of MachineId and kept afterwards.
    /// </summary>
    private string? machineId;

    /// <summary>
    /// Evaluated afresh from the current process token on each access.
    /// </summary>
    public static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public bool CanMutate => IsAdministrator;

    public string MachineId => machineId ??= ReadMachineId();

    public Task<ServiceScan> ScanAsync(CancellationToken token = default) => Task.Run(() =>
    {
        var services = new List<ServiceSnapshot>();
        var warnings = new List<string>();
        // Each controller is disposed after use; a cancelled token ends the scan with an
        // exception, not a partial result.
        foreach (var controller in ServiceController.GetServices())
        {
            using (controller)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    using var session = Open(controller.ServiceName, false);
                    services.Add(session.Read());
                }
                catch (Exception ex) when (ServiceErrors.Expected(ex))
                {
                    // Only failures that ServiceErrors.Expected accepts are kept as Unavailable
                    // entries, with the message repeated as a warning; other exceptions end the
                    // scan.
                    services.Add(ServiceSnapshot.Unavailable(controller.ServiceName, controller.DisplayName, ex.Message));
                    warnings.Add($"{controller.ServiceName}: {ex.Message}");
                }
            }
        }
        return new ServiceScan(DateTime.UtcNow, services.AsReadOnly(), warnings.AsReadOnly());
    }, token);

    public IServiceSession Open(string name, bool writable) => new WindowsServiceSession(name, writable);

    private static string ReadMachineId()
    {
        // The 64-bit view is opened explicitly so a 32-bit process reads this key without registry
        // redirection.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? throw new IOException("The machine identifier could not be read.");
    }
}

/// <summary>One service opened by its service (key) name: its configuration through advapi32, its state, stop and
/// start through ServiceController. Every change first checks that the service is still as the caller last read it.</summary>
internal sealed class WindowsServiceSession : IServiceSession
{
    /// <summary>
    /// 0x0001 is connect access on the manager but query-config access on a service: the same value
    /// means different rights on the two objects.
    /// </summary>
    private const uint ManagerConnect = 0x0001, QueryConfig = 0x0001, ChangeConfig = 0x0002, QueryStatus = 0x0004;
    /// <summary>
    /// NoChange tells ChangeServiceConfig to leave a field as it is; 3 and 12 are the info levels
    /// passed to QueryServiceConfig2 and ChangeServiceConfig2.
    /// </summary>
    private const uint NoChange = 0xFFFFFFFF, DelayedAutoStartInfo = 3, LaunchProtected = 12;
    private const int InsufficientBuffer = 122, ServiceDoesNotExist = 1060;
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(30);

    private readonly string name;
    private readonly ServiceHandle manager;
    private readonly ServiceHandle service;
    private readonly ServiceController controller;

    internal WindowsServiceSession(string name, bool writable)
    {
        this.name = name;
        manager = OpenSCManager(null, null, ManagerConnect);
        if (manager.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        // Query rights are always requested; writable only adds change-config rights to this
        // handle.
        service = OpenService(manager, name, QueryConfig | QueryStatus | (writable ? ChangeConfig : 0));
        // The constructor never completes here and Dispose would not run, so the manager handle is
        // released first; the error is read before that so disposal cannot overwrite it.
        if (service.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            manager.Dispose();
            throw new Win32Exception(error);
        }
        controller = new ServiceController(name);
    }

    public ServiceSnapshot Read()
    {
        var config = ReadConfig();
        // Refresh makes status and dependents current rather than values cached from earlier
        // calls.
        controller.Refresh();
        var dependents = controller.DependentServices;
        string[] active;
        // Collects dependents that are not stopped; every dependent controller is disposed even if
        // reading a status throws.
        try { active = dependents.Where(d => d.Status != ServiceControllerStatus.Stopped).Select(d => d.ServiceName).ToArray(); }
        finally { foreach (var dependent in dependents) dependent.Dispose(); }
        // Entries starting with '+' name load-order groups, not services, so they are skipped; the
        // rest are listed when no such service is installed.
        var inactive = config.Dependencies.Where(d => !d.StartsWith('+') && !Installed(d)).ToArray();
        // Only 2, 3 and 4 (automatic, manual, disabled) map onto ServiceStartMode; the boot and
        // system values 0 and 1, or anything else, become Unknown.
        var start = config.StartType is 2 or 3 or 4 ? (ServiceStartMode)config.StartType : ServiceStartMode.Unknown;
        return new ServiceSnapshot(name, config.DisplayName, config.BinaryPath, config.Account, config.ServiceType, config.ErrorControl, start,
            ReadConfig2(DelayedAutoStartInfo) != 0, (ServiceRunState)(int)controller.Status, controller.CanStop, Array.AsReadOnly(config.Dependencies),
            Array.AsReadOnly(active), Array.AsReadOnly(inactive), config.Group, ReadConfig2(LaunchProtected), true, "");
    }

    // Delayed start is cleared before and set after the start type, so an interrupted change never leaves a
    // delayed flag on a service that is not automatic.
    public void SetStartup(ServiceSnapshot expected, ServiceStartMode mode, bool delayed, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A fresh read is compared with the snapshot the caller decided on, so a service changed
        // in between is not acted on.
        ServiceSafetyPolicy.RequireUnchanged(expected, Read());
        if (expected.DelayedAutoStart && !delayed) SetDelayed(false);
        // Only the start type is passed; every other field is NoChange or null and stays as it is.
        // Example: automatic-delayed to manual clears the delay, then sets manual; manual to
        // automatic-delayed sets automatic, then the delay.
        if (expected.StartMode != mode && !ChangeServiceConfig(service, NoChange, (uint)mode, NoChange, null, null, 0, null, null, null, null))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        if (delayed && !expected.DelayedAutoStart) SetDelayed(true);
    }

    public void Stop(ServiceSnapshot expected, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ServiceSafetyPolicy.RequireUnchanged(expected, Read());
        // false leaves dependent services running; then the method waits up to 30 seconds for
        // Stopped.
        controller.Stop(false);
        Wait(ServiceControllerStatus.Stopped);
    }

    public void Start(ServiceSnapshot expected, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ServiceSafetyPolicy.RequireUnchanged(expected, Read());
        // Waits up to 30 seconds for Running; a timeout throws, though the start request has
        // already been sent.
        controller.Start();
        Wait(ServiceControllerStatus.Running);
    }

    public void Dispose()
    {
        // The service handle is closed before the manager connection it was opened through.
        controller.Dispose();
        service.Dispose();
        manager.Dispose();
    }

    private void Wait(ServiceControllerStatus status)
    {
        // The library's timeout is rethrown as System.TimeoutException naming the service, with
        // the original as inner exception.
        try { controller.WaitForStatus(status, StateTimeout); }
        catch (System.ServiceProcess.TimeoutException ex) { throw new System.TimeoutException($"{name} did not reach {status} in time.", ex); }
    }

    private void SetDelayed(bool delayed)
    {
        var value = delayed ? 1u : 0u;
        if (!ChangeServiceConfig2(service, DelayedAutoStartInfo, ref value)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private bool Installed(string dependency)
    {
        // Status rights alone suffice to test that the dependency exists; the handle is closed at
        // once.
        using var handle = OpenService(manager, dependency, QueryStatus);
        if (!handle.IsInvalid) return true;
        var error = Marshal.GetLastWin32Error();
        // Only "does not exist" counts as not installed; any other failure, such as denied access,
        // throws and fails the whole Read.
        return error == ServiceDoesNotExist ? false : throw new Win32Exception(error);
    }

    private uint ReadConfig2(uint level)
    {
        // Both levels read here return a single 32-bit value, so a uint serves as the whole
        // buffer.
        if (!QueryServiceConfig2(service, level, out var value, sizeof(uint), out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return value;
    }

    private (uint ServiceType, uint StartType, uint ErrorControl, string BinaryPath, string Group, string[] Dependencies, string Account, string DisplayName) ReadConfig()
    {
        // The first call with a zero-size buffer only learns the needed size; any failure other
        // than InsufficientBuffer throws.
        if (!QueryServiceConfig(service, 0, 0, out var needed) && Marshal.GetLastWin32Error() is var error && error != InsufficientBuffer)
            throw new Win32Exception(error);
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!QueryServiceConfig(service, buffer, needed, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The structure's string pointers point into this buffer, so every string is copied
            // out before the finally frees it.
            var c = Marshal.PtrToStructure<ServiceConfig>(buffer);
            var dependencies = new List<string>();
            // The dependency list is double-null-terminated: each name is read up to its null, and
            // the pointer moves on by its length plus one, times two bytes per UTF-16 character.
            // Example: "Alpha\0Be\0\0" gives two names, stepping 12 then 6 bytes, and stops at the
            // empty string.
            for (var p = c.Dependencies; p != 0 && Marshal.PtrToStringUni(p) is { Length: > 0 } dependency; p += (dependency.Length + 1) * 2)
                dependencies.Add(dependency);
            // Null strings become empty, and a missing display name falls back to the service
            // name.
            return (c.ServiceType, c.StartType, c.ErrorControl, Marshal.PtrToStringUni(c.BinaryPathName) ?? "", Marshal.PtrToStringUni(c.LoadOrderGroup) ?? "",
                dependencies.ToArray(), Marshal.PtrToStringUni(c.ServiceStartName) ?? "", Marshal.PtrToStringUni(c.DisplayName) ?? name);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Field order follows QUERY_SERVICE_CONFIGW, so PtrToStructure reads the buffer in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceConfig
    {
        public uint ServiceType, StartType, ErrorControl;
        public nint BinaryPathName, LoadOrderGroup;
        public uint TagId;
        public nint Dependencies, ServiceStartName, DisplayName;
    }

    /// <summary>
    /// Zero and -1 are invalid handles; release goes through CloseServiceHandle.
    /// </summary>
    private sealed class ServiceHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ServiceHandle OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ServiceHandle OpenService(ServiceHandle manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig(ServiceHandle service, nint buffer, uint size, out uint needed);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryServiceConfig2(ServiceHandle service, uint level, out uint buffer, uint size, out uint needed);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig(ServiceHandle service, uint type, uint start, uint errorControl, string? binaryPath,
        string? loadOrderGroup, nint tagId, string? dependencies, string? account, string? password, string? displayName);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig2(ServiceHandle service, uint level, ref uint info);
}
