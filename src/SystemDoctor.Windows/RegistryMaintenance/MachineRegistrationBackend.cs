/*
 * Scans four HKLM areas (Fonts, SharedDLLs, image debuggers and Uninstall) through
 * HelpFilesBackend.ScanArea, turning each value into a snapshot of the value, the key's class
 * name, the key's security and the machine's Windows directory. Inspect probes the file each
 * snapshot names and decides whether it may be removed; Uninstall entries become observations
 * only. Open hands out a MachineRegistrationSession for the change itself, and ValidateRestore
 * checks that a backup belongs to this Windows directory. Within one Scan, the areas share the
 * exclusions, the Windows root and a flag that limits fresh installer reads.
 */
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.Services;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>The machine's registrations (HKLM Fonts, SharedDLLs, Image File Execution Options debuggers, 64- and 32-bit views);
/// Uninstall entries whose uninstaller is gone are shown for review only.</summary>
public sealed class MachineRegistrationBackend(IInstallerOwnershipProvider ownership) : IMachineRegistrationBackend
{
    /// <summary>
    /// Hashes the machine id together with a fixed scope string, so the profile id is tied to this
    /// computer and this scope.
    /// </summary>
    public string ProfileId => RegistryHash.Of(new { MachineId = new WindowsServiceBackend().MachineId, Scope = "machine-registration" });

    public bool FixtureMode => false;

    public RegistryAccess CheckAccess()
    {
        // A non-administrator gets a refusal without any registry access.
        if (!WindowsServiceBackend.IsAdministrator)
            return new(false, "Machine registrations belong to the whole computer; open this window as administrator to change them.");
        try
        {
            // Opening Fonts and SharedDLLs with set-value rights in every view of
            // HelpFilesBackend.Views proves write access, and each handle is closed at once. The
            // IFEO and Uninstall keys are not opened here.
            foreach (var path in new[] { MachineRegistrationPolicy.FontsKey, MachineRegistrationPolicy.SharedDllsKey })
                foreach (var view in HelpFilesBackend.Views)
                    using (HelpFilesBackend.OpenKey(path, view, RegistryNative.KeyQueryValue | RegistryNative.KeySetValue)) { }
            return new(true, "The computer's registrations can be changed; each one is backed up first.");
        }
        catch (Exception error) when (RegistryErrors.Expected(error))
        {
            // The native error code is carried only when the failure was a Win32Exception.
            return new(false, "The machine registrations cannot be changed: " + error.Message, (error as System.ComponentModel.Win32Exception)?.NativeErrorCode);
        }
    }

    public RegistryScan Scan(IReadOnlyList<string> exclusions, IProgress<RegistryCoverage> progress, CancellationToken token)
    {
        var items = new List<RegistryCandidate>();
        var warnings = new List<string>();
        var coverage = new List<RegistryCoverage>();
        // Read once and stamped into every snapshot, so that ValidateRestore can later reject a
        // backup taken under another Windows directory.
        var root = HelpFilesPathProbe.SystemWindowsDirectory();
        // Stays true until an installer query succeeds. If the first query throws IOException, the
        // next SharedDLLs value asks for fresh data again, and the failed snapshot keeps no
        // ownership, which Inspect treats as unproven.
        var fresh = true;
        // Each area pairs a key path, a rule or category id and a shown name with a reader over
        // its open key; value lists stop at 16,384 names. Uninstall entries are kept only when
        // their UninstallString parses to a target that probes Missing, and then only as review
        // observations.
        var areas = new (string Path, string Id, string Name, Func<SafeRegistryHandle, RegistryAddress, IEnumerable<RegistryCandidate>> Read)[]
        {
            (MachineRegistrationPolicy.FontsKey, MachineRegistrationPolicy.FontRule, "Fonts", (key, address) => HelpFilesBackend.Values(key, address, 16_384).Select(v => Inspect(Snapshot(key, v, root), exclusions))),
            (MachineRegistrationPolicy.SharedDllsKey, RegistryPolicy.CategorySharedDll, "Shared DLL counts", (key, address) => HelpFilesBackend.Values(key, address, 16_384).Select(v =>
            {
                var snapshot = Snapshot(key, v, root);
                // The installer inventory is read once per scan; a name that is no local path is shown by Inspect as not checkable.
                try { snapshot = snapshot with { InstallerOwnership = ownership.Observe(MachineRegistrationPolicy.Canonical(v.Address.ValueName), SharedDllsPolicy.Binding(snapshot), fresh, token) }; fresh = false; }
                catch (IOException) { }
                return Inspect(snapshot, exclusions);
            })),
            (MachineRegistrationPolicy.IfeoKey, RegistryPolicy.CategoryIfeo, "Image debuggers", (key, address) => Subkeys(key, address, "Debugger", root, token).Select(s => Inspect(s, exclusions))),
            (MachineRegistrationPolicy.UninstallKey, RegistryPolicy.CategoryUninstall, "Uninstall entries", (key, address) => Subkeys(key, address, "UninstallString", root, token)
                .Select(s => s.Value).Where(v => RegistryPolicy.TryTarget(v, out var target, out _) && HelpFilesPathProbe.Probe(target) == HelpFilesPathClassification.Missing)
                .Select(v => MachineRegistrationPolicy.Observation(v, RegistryPolicy.CategoryUninstall, "The uninstaller of this entry no longer exists."))),
        };
        foreach (var area in areas)
            HelpFilesBackend.ScanArea(area.Path, area.Id, area.Name, area.Read, items, warnings, coverage, progress, token);
        return new RegistryScan(DateTime.UtcNow, items, warnings) { Coverage = coverage };
    }

    public RegistryCandidate Inspect(MachineRegistrationSnapshot snapshot, IReadOnlyList<string> exclusions)
    {
        MachineRegistrationLocation location;
        // A snapshot that fails validation, or whose value cannot be resolved, becomes an Unknown,
        // non-removable candidate carrying the error message instead of ending the scan.
        try
        {
            MachineRegistrationPolicy.ValidateSnapshot(snapshot, false);
            location = MachineRegistrationPolicy.Resolve(snapshot.Value, snapshot.WindowsRoot);
        }
        catch (Exception error) when (RegistryErrors.Expected(error))
        {
            return new(snapshot.Value, "", RegistryTargetState.Unknown, false, error.Message) { RuleId = MachineRegistrationPolicy.Rule(snapshot.Value.Address), MachineRegistration = snapshot };
        }
        // Only Missing, Regular and Failed map to definite states; Malformed, WrongRoot,
        // NotRegular and HardLinked all count as Unknown.
        var probe = HelpFilesPathProbe.Probe(location.Target);
        var state = probe switch
        {
            HelpFilesPathClassification.Missing => RegistryTargetState.MissingLocal,
            HelpFilesPathClassification.Regular => RegistryTargetState.Present,
            HelpFilesPathClassification.Failed => RegistryTargetState.Unavailable,
            _ => RegistryTargetState.Unknown
        };
        var excluded = CleanupPolicy.IsExcluded(location.Target, exclusions);
        // A SharedDLLs count goes only with Windows Installer's proof; every removal needs the key's full security for its backup.
        var unproven = location.RuleId == MachineRegistrationPolicy.SharedDllsRule && !SharedDllsPolicy.Qualified(snapshot);
        // All four conditions are needed. Example: a SharedDLLs value whose file is gone but whose
        // ownership is not qualified is MissingLocal yet stays, and its message is the ownership
        // detail.
        var removable = !excluded && state == RegistryTargetState.MissingLocal && !unproven && snapshot.Security.Complete;
        // Messages are chosen in this order: excluded, removable, present, missing but held back,
        // then the probe's classification name, as in "The file cannot be checked (HardLinked)."
        return new(snapshot.Value, location.Target, state, removable, excluded ? RegistryMessages.OutsideScanTitle
            : removable ? "The file this registration names no longer exists."
            : state == RegistryTargetState.Present ? "The file is present."
            : state == RegistryTargetState.MissingLocal ? (unproven ? snapshot.InstallerOwnership?.Detail ?? "Windows Installer's ownership of this file was not read." : "The key's security could not be read completely.")
            : $"The file cannot be checked ({probe}).")
        { RuleId = location.RuleId, MachineRegistration = snapshot };
    }

    public void ValidateRestore(MachineRegistrationSnapshot snapshot)
    {
        // ValidateSnapshot runs with its default second argument rather than the false that
        // Inspect passes. The Windows roots are then compared in canonical form, ignoring case.
        MachineRegistrationPolicy.ValidateSnapshot(snapshot);
        if (!string.Equals(MachineRegistrationPolicy.Canonical(snapshot.WindowsRoot), MachineRegistrationPolicy.Canonical(HelpFilesPathProbe.SystemWindowsDirectory()), StringComparison.OrdinalIgnoreCase))
            throw new IOException("This backup was made for another Windows directory.");
    }

    /// <summary>
    /// Only addresses that MachineRegistrationPolicy gives a rule may be opened; any other address
    /// is refused before a key is touched.
    /// </summary>
    public IMachineRegistrationSession Open(RegistryAddress address, bool writable) => MachineRegistrationPolicy.Rule(address) is not null
        ? new MachineRegistrationSession(address, writable)
        : throw new IOException(RegistryMessages.ValueInvalid);

    /// <summary>A value with its key's class name and security and the machine's Windows directory; an IFEO value is its Debugger only.</summary>
    internal static MachineRegistrationSnapshot Snapshot(SafeRegistryHandle key, RegistryValueSnapshot value, string windowsRoot) =>
        new(value, RegistryNative.ClassName(key), RegistryNative.Security(key), windowsRoot)
        { IfeoDebuggerOnly = MachineRegistrationPolicy.Rule(value.Address) == MachineRegistrationPolicy.IfeoDebuggerRule };

    /// <summary>The named value of each subkey that has it, with its subkey's class name and security.</summary>
    private static List<MachineRegistrationSnapshot> Subkeys(SafeRegistryHandle key, RegistryAddress address, string name, string windowsRoot, CancellationToken token)
    {
        var found = new List<MachineRegistrationSnapshot>();
        // Subkey names are capped at 16,384. If any name is skipped the whole area fails, so a
        // partial list is never scanned as complete.
        var subkeys = RegistryNative.Enumerate(key, true, out var skipped, 16_384);
        if (skipped) throw new IOException($"Not every key of {address.KeyPath} could be listed.");
        foreach (var subkey in subkeys)
        {
            token.ThrowIfCancellationRequested();
            var path = address.KeyPath + "\\" + subkey;
            // Opened with ReadControl so Snapshot can read the subkey's security; a null handle or
            // a subkey without the named value adds nothing.
            using var child = HelpFilesBackend.OpenKey(path, address.View, RegistryNative.KeyQueryValue | RegistryNative.ReadControl);
            if (child is not null && RegistryNative.Read(child, address with { KeyPath = path, ValueName = name }) is { } value) found.Add(Snapshot(child, value, windowsRoot));
        }
        return found;
    }
}
