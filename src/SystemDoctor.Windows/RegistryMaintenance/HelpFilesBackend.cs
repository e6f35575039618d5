/*
 * Scans the machine-wide WinHelp and HTML Help keys in the 64-bit and 32-bit views, resolving each
 * value to a help file path and marking it removable only when that file is missing. Scan runs
 * ScanArea once per area; ScanArea opens the key in each view, skips a view whose key name was
 * already seen, inspects every value and reports one coverage row for the area. Each value travels
 * as a snapshot holding the key's class name, its security and the Windows directory used to
 * resolve it, which lets ValidateRestore refuse a backup taken against another directory. Changes
 * need administrator rights.
 */
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.Services;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>The machine's WinHelp and HTML Help locations (HKLM Software\Microsoft\Windows\Help and HTML Help, 64- and 32-bit views).</summary>
public sealed class HelpFilesBackend : IHelpFilesBackend
{
    /// <summary>
    /// ReadControl is included because Snapshot reads each scanned key's security.
    /// </summary>
    private const uint Listing = RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys | RegistryNative.ReadControl;
    /// <summary>
    /// The 64-bit view is always opened before the 32-bit one, both for the access check and for
    /// scanning.
    /// </summary>
    internal static readonly RegistryBitness[] Views = [RegistryBitness.Registry64, RegistryBitness.Registry32];

    /// <summary>
    /// Keyed to the machine and a fixed scope, so every user of the computer shares one profile.
    /// </summary>
    public string ProfileId => RegistryHash.Of(new { MachineId = new WindowsServiceBackend().MachineId, Scope = "help-files" });

    public bool FixtureMode => false;

    public RegistryAccess CheckAccess()
    {
        // Checked before any key is opened; without administrator rights the keys are not tried at
        // all.
        if (!WindowsServiceBackend.IsAdministrator)
            return new(false, "Help file locations belong to the whole computer; open this window as administrator to change them.");
        try
        {
            // Both keys are opened with set-value rights in both views; a missing key returns
            // null, and using null does nothing, so a missing key does not fail the check.
            foreach (var path in new[] { HelpFilesPolicy.WinHelpKey, HelpFilesPolicy.HtmlKey })
                foreach (var view in Views)
                    using (OpenKey(path, view, RegistryNative.KeyQueryValue | RegistryNative.KeySetValue)) { }
            return new(true, "The computer's help file locations can be changed; each one is backed up first.");
        }
        catch (Exception error) when (RegistryErrors.Expected(error))
        {
            // A native error code is attached only when the failure is a Win32Exception.
            return new(false, "The help file locations cannot be changed: " + error.Message, (error as System.ComponentModel.Win32Exception)?.NativeErrorCode);
        }
    }

    public RegistryScan Scan(IReadOnlyList<string> exclusions, IProgress<RegistryCoverage> progress, CancellationToken token)
    {
        var items = new List<RegistryCandidate>();
        var warnings = new List<string>();
        var coverage = new List<RegistryCoverage>();
        // The Windows directory is read once per scan and stored in every snapshot taken during
        // it.
        var root = HelpFilesPathProbe.SystemWindowsDirectory();
        foreach (var (path, rule, name) in new[] { (HelpFilesPolicy.WinHelpKey, HelpFilesPolicy.WinRule, "WinHelp locations"), (HelpFilesPolicy.HtmlKey, HelpFilesPolicy.HtmlRule, "HTML Help locations") })
            ScanArea(path, rule, name, (key, address) => Values(key, address, 4096).Select(value => Inspect(Snapshot(key, value, root), exclusions)),
                items, warnings, coverage, progress, token);
        return new RegistryScan(DateTime.UtcNow, items, warnings) { Coverage = coverage };
    }

    public RegistryCandidate Inspect(HelpFilesSnapshot snapshot, IReadOnlyList<string> exclusions)
    {
        HelpLocation location;
        try
        {
            HelpFilesPolicy.ValidateSnapshot(snapshot);
            location = HelpFilesPolicy.Resolve(snapshot.Value, snapshot.WindowsRoot);
        }
        catch (Exception error) when (RegistryErrors.Expected(error))
        {
            // Validation or resolution failures become an Unknown, non-removable candidate that
            // still carries its rule and snapshot.
            return new(snapshot.Value, "", RegistryTargetState.Unknown, false, error.Message) { RuleId = HelpFilesPolicy.Rule(snapshot.Value.Address), Help = snapshot };
        }
        var probe = HelpFilesPathProbe.Probe(location.Target);
        // Only a missing file leads to removal; a failed probe means Unavailable, and any other
        // classification is Unknown, with its name shown in the message.
        var state = probe switch
        {
            HelpFilesPathClassification.Missing => RegistryTargetState.MissingLocal,
            HelpFilesPathClassification.Regular => RegistryTargetState.Present,
            HelpFilesPathClassification.Failed => RegistryTargetState.Unavailable,
            _ => RegistryTargetState.Unknown
        };
        // Exclusions are matched against the resolved file path, not against the raw value.
        var excluded = CleanupPolicy.IsExcluded(location.Target, exclusions);
        var removable = !excluded && state == RegistryTargetState.MissingLocal;
        return new(snapshot.Value, location.Target, state, removable, excluded ? RegistryMessages.OutsideScanTitle
            : removable ? "The help file this location names no longer exists."
            : state == RegistryTargetState.Present ? "The help file is present." : $"The help file cannot be checked ({probe}).")
        { RuleId = location.RuleId, Help = snapshot };
    }

    public void ValidateRestore(HelpFilesSnapshot snapshot)
    {
        HelpFilesPolicy.ValidateSnapshot(snapshot);
        // Directories are compared case-insensitively in canonical form, so a backup resolved
        // against C:\Windows is refused on a system whose Windows directory is D:\Windows.
        if (!string.Equals(HelpFilesPolicy.CanonicalDirectory(snapshot.WindowsRoot), HelpFilesPolicy.CanonicalDirectory(HelpFilesPathProbe.SystemWindowsDirectory()), StringComparison.OrdinalIgnoreCase))
            throw new IOException("This backup was made for another Windows directory.");
    }

    /// <summary>
    /// Only addresses that map to a help rule can be opened.
    /// </summary>
    public IHelpFilesSession Open(RegistryAddress address, bool writable) => HelpFilesPolicy.Rule(address) is not null
        ? new HelpFilesSession(address, writable)
        : throw new IOException(RegistryMessages.ValueInvalid);

    /// <summary>The key at path in the machine hive's view, or null when it does not exist.</summary>
    internal static SafeRegistryHandle? OpenKey(string path, RegistryBitness view, uint access)
    {
        // A missing key yields null; other open failures propagate.
        try { return RegistryNative.Open(RegistryNative.Root(RegistryHiveScope.LocalMachine), path, view, access); }
        catch (FileNotFoundException) { return null; }
    }

    /// <summary>A value with its key's class name and security, and the machine's Windows directory its %SystemRoot% stands for.</summary>
    internal static HelpFilesSnapshot Snapshot(SafeRegistryHandle key, RegistryValueSnapshot value, string windowsRoot) =>
        new(value, RegistryNative.ClassName(key), RegistryNative.Security(key), windowsRoot);

    /// <summary>Reads one area of the machine hive in both views (a key both views share is read once) into items, with its
    /// warnings and its coverage row.</summary>
    internal static void ScanArea(string path, string id, string name, Func<SafeRegistryHandle, RegistryAddress, IEnumerable<RegistryCandidate>> read,
        List<RegistryCandidate> items, List<string> warnings, List<RegistryCoverage> coverage, IProgress<RegistryCoverage>? progress, CancellationToken token)
    {
        var found = new List<RegistryCandidate>();
        var partial = false;
        // Names compare case-insensitively; when both views open the same key, the second is
        // skipped so its values are not counted twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in Views)
        {
            // Cancellation sits outside the try, so it ends the scan rather than marking the area
            // partial.
            token.ThrowIfCancellationRequested();
            try
            {
                using var key = OpenKey(path, view, Listing);
                if (key is null || !seen.Add(RegistryNative.Name(key))) continue;
                // ToList forces the values to be read inside this try, so a failure during
                // inspection is caught here and marks the area partial.
                found.AddRange(read(key, new RegistryAddress(RegistryHiveScope.LocalMachine, view, path, "")).ToList());
            }
            catch (Exception error) when (RegistryErrors.Expected(error))
            {
                // One failing view only marks the area partial; what the other view found is still
                // kept.
                partial = true;
                warnings.Add(error.Message);
            }
        }
        // Items are added once both views are done, so the coverage counts and the added items are
        // the same set.
        items.AddRange(found);
        var entry = new RegistryCoverage(id, name, partial ? RegistryCoverageState.Partial : RegistryCoverageState.Complete,
            found.Count, found.Count(RegistryRules.Eligible), partial ? "Part of this area could not be read." : "");
        progress?.Report(entry);
        coverage.Add(entry);
    }

    /// <summary>The values of key, all of them or an error.</summary>
    internal static IEnumerable<RegistryValueSnapshot> Values(SafeRegistryHandle key, RegistryAddress address, int limit)
    {
        // A listing cut short at the limit throws, and ToList reads every value now, inside the
        // caller's try; values that vanish before they are read are dropped.
        var names = RegistryNative.Enumerate(key, false, out var skipped, limit);
        if (skipped) throw new IOException($"Not every value of {address.KeyPath} could be listed.");
        return names.Select(n => RegistryNative.Read(key, address with { ValueName = n })).OfType<RegistryValueSnapshot>().ToList();
    }
}
