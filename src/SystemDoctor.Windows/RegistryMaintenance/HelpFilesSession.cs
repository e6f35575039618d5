/*
 * Wraps one help file location for the step from preview to change. The constructor opens its key
 * once and keeps it until Dispose. Read builds a fresh snapshot from that key and the machine's
 * Windows directory. Remove and Restore each recheck the current state, honour cancellation and
 * run the caller's validate callback before touching the value.
 */
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>One help file location: its key stays open from the check to the change; read returns null when the value or key is absent.</summary>
public sealed class HelpFilesSession : IHelpFilesSession
{
    private readonly RegistryAddress address;
    private readonly SafeRegistryHandle? key;

    internal HelpFilesSession(RegistryAddress address, bool writable)
    {
        this.address = address;
        // ReadControl lets Snapshot read the key's security; set-value rights are requested only
        // when writable.
        key = HelpFilesBackend.OpenKey(address.KeyPath, address.View,
            RegistryNative.KeyQueryValue | RegistryNative.ReadControl | (writable ? RegistryNative.KeySetValue : 0));
    }

    public bool CommitAttempted { get; private set; }

    public HelpFilesSnapshot Read() => (key is null || RegistryNative.Read(key, address) is not { } value
        ? null : HelpFilesBackend.Snapshot(key, value, HelpFilesPathProbe.SystemWindowsDirectory()))!;

    public void Remove(HelpFilesSnapshot original, IReadOnlyList<string> exclusions, CancellationToken token, Action validate)
    {
        if (Read()?.Fingerprint != original.Fingerprint) throw new IOException("The help file location changed since the preview was created.");
        // Exclusions are matched against the target resolved from the original value, using the
        // exclusions passed in now.
        if (CleanupPolicy.IsExcluded(HelpFilesPolicy.Resolve(original.Value, original.WindowsRoot).Target, exclusions))
            throw new IOException(RegistryMessages.OutsideScanTitle);
        token.ThrowIfCancellationRequested();
        validate();
        // Set before the native call, so a caller still learns that a change may have been made
        // when the delete or write throws.
        CommitAttempted = true;
        RegistryNative.Delete(key!, address.ValueName);
    }

    public void Restore(HelpFilesSnapshot original, CancellationToken token, Action validate)
    {
        if (key is null) throw new IOException("The help key of this location no longer exists.");
        if (Read() is not null) throw new IOException("A help file location already exists at the original place.");
        token.ThrowIfCancellationRequested();
        validate();
        CommitAttempted = true;
        RegistryNative.Write(key, original.Value);
    }

    public void Dispose() => key?.Dispose();
}
