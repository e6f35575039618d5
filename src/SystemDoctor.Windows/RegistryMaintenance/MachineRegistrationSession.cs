/*
 * Holds one machine registration key open from construction to Dispose, so the check and the
 * change use the same handle. Read rebuilds a snapshot each time. Remove requires the current
 * value to have the same SharedDLLs binding as the original, and Restore requires the value to be
 * absent. Both then check cancellation, run the caller's validate callback, set CommitAttempted
 * and make the single native change, in that order.
 */
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>One machine registration: its key stays open from the check to the change; read returns null when the value or key is absent.</summary>
public sealed class MachineRegistrationSession : IMachineRegistrationSession
{
    private readonly RegistryAddress address;
    private readonly SafeRegistryHandle? key;

    internal MachineRegistrationSession(RegistryAddress address, bool writable)
    {
        this.address = address;
        // ReadControl is needed for the security in each snapshot; set-value rights are requested
        // only when writable.
        key = HelpFilesBackend.OpenKey(address.KeyPath, address.View,
            RegistryNative.KeyQueryValue | RegistryNative.ReadControl | (writable ? RegistryNative.KeySetValue : 0));
    }

    public bool CommitAttempted { get; private set; }

    public MachineRegistrationSnapshot Read() => (key is null || RegistryNative.Read(key, address) is not { } value
        ? null : MachineRegistrationBackend.Snapshot(key, value, HelpFilesPathProbe.SystemWindowsDirectory()))!;

    public void Remove(MachineRegistrationSnapshot original, IReadOnlyList<string> exclusions, CancellationToken token, Action validate)
    {
        // The installer proof is not read again: the value, key class, security and Windows directory must be as reviewed.
        if (Read() is not { } current || SharedDllsPolicy.Binding(current) != SharedDllsPolicy.Binding(original))
            throw new IOException("The registration changed since the preview was created.");
        // Checked against the exclusions of the moment, using the target resolved from the
        // original value.
        if (CleanupPolicy.IsExcluded(MachineRegistrationPolicy.Resolve(original.Value, original.WindowsRoot).Target, exclusions))
            throw new IOException(RegistryMessages.OutsideScanTitle);
        token.ThrowIfCancellationRequested();
        validate();
        CommitAttempted = true;
        // key is not null here, because Read returns a snapshot only from an open key.
        RegistryNative.Delete(key!, address.ValueName);
    }

    public void Restore(MachineRegistrationSnapshot original, CancellationToken token, Action validate)
    {
        if (key is null) throw new IOException("The key of this registration no longer exists.");
        if (Read() is not null) throw new IOException("A registration already exists at the original place.");
        token.ThrowIfCancellationRequested();
        validate();
        CommitAttempted = true;
        RegistryNative.Write(key, original.Value);
    }

    public void Dispose() => key?.Dispose();
}
