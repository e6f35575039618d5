/*
 * Lists the values of the Run key: the current user's hive, or in machine scope the local machine
 * hive in both registry views. An entry is changeable only when StartupPolicy supports it and its
 * target is not excluded. Changes go through a Session opened for one address. The Session holds a
 * query-and-set handle on the key, rechecks the current value against the reviewed one, runs the
 * caller's validate callback, and only then deletes the value (disable) or writes it back
 * (restore). Mutation needs the ready callback to return true and, in machine scope, administrator
 * rights.
 */
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.StartupManagement;
using SystemDoctor.Windows.RegistryMaintenance;
using SystemDoctor.Windows.Services;

namespace SystemDoctor.Windows.StartupManagement;

/// <summary>
/// The Run values of the current user, or in machine scope those of the computer (both registry views), for the startup
/// manager: disabling an entry deletes its value, restoring writes the saved original back.
/// </summary>
public sealed class WindowsStartupBackend(bool machineScope, Func<bool>? ready = null, Func<IReadOnlyList<string>>? exclusions = null) : IStartupBackend
{
    /// <summary>
    /// Replaced whole at the end of each ScanAsync. A scan that throws leaves the previous warnings
    /// in place.
    /// </summary>
    private IReadOnlyList<string> warnings = [];
    private RegistryHiveScope Hive => machineScope ? RegistryHiveScope.LocalMachine : RegistryHiveScope.CurrentUser;
    private IReadOnlyList<string> Exclusions => exclusions?.Invoke() ?? [];
    /// <summary>
    /// With no ready callback, Ready is false. CanMutate is then false, and every scan adds the
    /// not-loaded warning.
    /// </summary>
    private bool Ready => ready?.Invoke() ?? false;

    public string ProfileId
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Machine scope uses the constant "machine" in place of the user's SID, so every user
            // shares one profile id for the computer's Run values.
            return RegistryHash.Of(new { MachineId = new WindowsServiceBackend().MachineId, User = machineScope ? "machine" : identity.User?.Value });
        }
    }

    public bool MachineScope => machineScope;
    public bool CanMutate => Ready && (!machineScope || WindowsServiceBackend.IsAdministrator);
    public IReadOnlyList<string> Warnings => warnings;

    public Task<IReadOnlyList<StartupEntry>> ScanAsync(CancellationToken token) => Task.Run<IReadOnlyList<StartupEntry>>(() =>
    {
        var entries = new List<StartupEntry>();
        var notes = new List<string>();
        // In machine scope both the 64-bit and 32-bit views are read, because 32-bit programs'
        // HKLM Run values are redirected to a separate view. The current user's Run key is read
        // once.
        foreach (var view in machineScope ? [RegistryBitness.Registry64, RegistryBitness.Registry32] : new[] { RegistryBitness.Registry64 })
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var key = RegistryNative.Open(RegistryNative.Root(Hive), RegistryPolicy.RunKey, view, RegistryNative.KeyQueryValue);
                var address = new RegistryAddress(Hive, view, RegistryPolicy.RunKey, "");
                // skipped signals that some names could not be listed; that adds a warning, and
                // the names that were returned are still read.
                var names = RegistryNative.Enumerate(key, false, out var skipped, 4096);
                if (skipped) notes.Add($"Not every value of {address.DisplayPath} could be listed.");
                foreach (var name in names)
                    if (RegistryNative.Read(key, address with { ValueName = name }) is { } value) entries.Add(Entry(value));
            }
            catch (FileNotFoundException) { }
            catch (Exception error) when (RegistryErrors.Expected(error)) { notes.Add(error.Message); }
        }
        if (!Ready) notes.Add("Safety settings are not loaded yet; startup entries stay unchanged until they are.");
        warnings = notes.ToArray();
        return entries;
    }, token);

    /// <summary>A supported Run value whose program is not excluded by the Safety settings.</summary>
    public bool Validate(RegistryValueSnapshot value) =>
        StartupPolicy.IsSupported(value, machineScope) && RegistryPolicy.TryTarget(value, out var target, out _) && !CleanupPolicy.IsExcluded(target, Exclusions);

    /// <summary>
    /// Rejection reasons are checked in order: the reason TryTarget gives when no target can be
    /// taken, then exclusion, then unsupported.
    /// </summary>
    private StartupEntry Entry(RegistryValueSnapshot value) => Validate(value) ? new(value, true, null)
        : new(value, false, !RegistryPolicy.TryTarget(value, out var target, out var reason) ? reason
            : CleanupPolicy.IsExcluded(target, Exclusions) ? "Excluded by your Safety settings." : "Not a supported startup entry.");

    public IStartupSession Open(RegistryAddress address) => new Session(address);

    /// <summary>One Run value; Read returns null when the value or its key is absent.</summary>
    private sealed class Session : IStartupSession
    {
        private readonly RegistryAddress address;
        private readonly SafeRegistryHandle? key;

        internal Session(RegistryAddress address)
        {
            this.address = address;
            // A missing key leaves key null instead of failing here. Read then returns null and
            // Change throws. Other open errors still propagate from the constructor.
            try { key = RegistryNative.Open(RegistryNative.Root(address.Hive), address.KeyPath, address.View, RegistryNative.KeyQueryValue | RegistryNative.KeySetValue); }
            catch (FileNotFoundException) { key = null; }
        }

        public bool CommitAttempted { get; private set; }

        /// <summary>
        /// The null-forgiving operator hides that this returns null when the key or the value is
        /// absent.
        /// </summary>
        public RegistryValueSnapshot Read() => (key is null ? null : RegistryNative.Read(key, address))!;

        public void Change(RegistryValueSnapshot expected, bool restore, CancellationToken token, Action validate)
        {
            if (key is null) throw new IOException("The Run key no longer exists.");
            var current = RegistryNative.Read(key, address);
            // A restore requires the value to be absent now, since disabling deleted it. A disable
            // requires the current fingerprint to equal the reviewed one, so an absent value also
            // fails. Example: disabling a value another program already removed throws "The Run
            // value changed".
            if (restore ? current is not null : current?.Fingerprint != expected.Fingerprint) throw new IOException("The Run value changed; scan again.");
            token.ThrowIfCancellationRequested();
            // validate runs after the comparison and the cancellation check. CommitAttempted is
            // set only once it passes, right before the write or delete, so callers can tell
            // whether the registry may have changed.
            validate();
            CommitAttempted = true;
            if (restore) RegistryNative.Write(key, expected);
            else RegistryNative.Delete(key, address.ValueName);
        }

        public void Dispose() => key?.Dispose();
    }
}
