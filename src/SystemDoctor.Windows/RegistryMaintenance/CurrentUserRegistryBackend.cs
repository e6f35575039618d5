/*
 * Reads chosen current-user keys in the 64-bit view, turns each value into a candidate with a
 * target and a state, and opens sessions that delete or put back one value or a whole group of
 * keys. Scan registers each area as a category, collects its candidates and marks an area partial
 * when reading it throws an expected error; afterwards it builds one coverage row for every
 * catalog category. Inspect picks a rule by the value's address and derives a target string, then
 * decides presence by probing a path, checking a ProgID registration, or treating privacy values
 * as present. Value sessions recheck the value's fingerprint before deleting it, and group
 * sessions stage every change in one registry transaction that is committed last.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Shortcuts;
using SystemDoctor.Windows.Services;
using SystemDoctor.Windows.Shortcuts;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>
/// The current user's registry values that RegistryRules reviews (Run and App Paths, MUI cache, compatibility store, fonts and
/// sounds, Open With entries, 7-Zip, HyperSnap and Foxit settings) and the Run MRU and typed URL groups, for the Registry page.
/// </summary>
public sealed class CurrentUserRegistryBackend : IRegistryBackend, IRegistryGroupBackend, IRegistryFileTypesGuard, IRegistrySoftwarePathsGuard
{
    /// <summary>
    /// Every open in this backend passes this view, so 32-bit copies of these keys are never read
    /// or changed.
    /// </summary>
    private const RegistryBitness View = RegistryBitness.Registry64;
    /// <summary>
    /// The default rights for OpenKey: enough to list a key's values and subkeys, with no right to
    /// write.
    /// </summary>
    private const uint Listing = RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys;

    /// <summary>
    /// Used only by NotifyFileTypes.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public string ProfileId
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            // The hash combines the machine id with the current user's SID, so two users of one
            // machine get different profiles; a missing SID leaves User null in the hashed object.
            return RegistryHash.Of(new { MachineId = new WindowsServiceBackend().MachineId, User = identity.User?.Value });
        }
    }

    public RegistryAccess CheckAccess()
    {
        try
        {
            // Only HKCU\Software is opened, with query and set-value rights; success here is taken
            // to mean the user's own values are writable.
            using var key = RegistryNative.Open(RegistryNative.Root(RegistryHiveScope.CurrentUser), "Software", View, RegistryNative.KeyQueryValue | RegistryNative.KeySetValue);
            return new(true, "Your own registry values can be changed; each one is backed up first.");
        }
        catch (Exception error) when (RegistryErrors.Expected(error))
        {
            // A native error code is attached only when the failure is a Win32Exception.
            return new(false, "Your registry cannot be changed: " + error.Message, (error as System.ComponentModel.Win32Exception)?.NativeErrorCode);
        }
    }

    /// <summary>
    /// This overload leaves out the privacy areas and reports no progress.
    /// </summary>
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) =>
        ScanAsync(exclusions, false, null, token);

    /// <summary>
    /// Passing the token to Task.Run means an already-cancelled token stops the scan before it
    /// starts.
    /// </summary>
    public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, bool includePrivacy, IProgress<RegistryCoverage>? progress, CancellationToken token = default) =>
        Task.Run(() => Scan(exclusions, includePrivacy, progress, token), token);

    private RegistryScan Scan(IReadOnlyList<string> exclusions, bool includePrivacy, IProgress<RegistryCoverage>? progress, CancellationToken token)
    {
        var items = new List<RegistryCandidate>();
        var warnings = new List<string>();
        // covered holds every category that was attempted; partial holds those whose reading
        // threw, so a failed area still counts as checked but incomplete.
        var covered = new HashSet<string>();
        var partial = new HashSet<string>();
        // Source is Add for plain value lists: each value read from the area is run through
        // Inspect with the same exclusions.
        void Source(string category, Func<IEnumerable<RegistryValueSnapshot>> values) => Add(category, () => values().Select(v => Inspect(v, exclusions)));
        void Add(string category, Func<IEnumerable<RegistryCandidate>> read)
        {
            // Cancellation is checked before each area, outside the try, so it ends the whole scan
            // instead of marking one area partial.
            token.ThrowIfCancellationRequested();
            covered.Add(category);
            // Candidates with an empty target and no group are dropped, which removes the values
            // whose inspection failed.
            try { items.AddRange(read().Where(i => i.Target.Length > 0 || i.Group is not null)); }
            catch (Exception error) when (RegistryErrors.Expected(error))
            {
                partial.Add(category);
                warnings.Add(error.Message);
            }
        }
        var sounds = RegistryResourcePolicy.SoundRoot;
        Source("startup", () => Values(RegistryPolicy.RunKey));
        // App Paths: one value of every subkey, each read through its own key path.
        Source("old-file", () => Subkeys(RegistryPolicy.AppPathsKey).SelectMany(k => Values(RegistryPolicy.AppPathsKey + "\\" + k, "")));
        // A second area under the same category; covered and partial are sets, so either area's
        // failure marks "old-file" partial.
        Source("old-file", () => Values(RegistryRules.CompatKey));
        Source("recently-executed-names", () => Values(RegistryRules.MuiKey));
        Source("resources", () => Values(RegistryResourcePolicy.FontsKey));
        // Sounds: two levels of subkeys (application, then event), reading one value under each
        // event's ".current" key.
        Source("icon-cache", () => Subkeys(sounds).SelectMany(app => Subkeys(sounds + "\\" + app)
            .SelectMany(name => Values($@"{sounds}\{app}\{name}\.current", ""))));
        // Only subkeys that FileTypesPolicy accepts as extensions are read, and from each only the
        // values of its OpenWithProgids key.
        Source(FileTypesPolicy.TrustedCategory, () => Subkeys(FileTypesPolicy.Classes).Where(FileTypesPolicy.Extension)
            .SelectMany(extension => Values($@"{FileTypesPolicy.Classes}\{extension}\OpenWithProgids")));
        // Addresses are grouped by key path so each key is opened once and only the listed value
        // names are read from it.
        Source("softwarepaths", () => SoftwarePathsPolicy.Addresses(View, includePrivacy).GroupBy(a => a.KeyPath)
            .SelectMany(key => Values(key.Key, key.Select(a => a.ValueName).ToArray())));
        // Settings and trace history are read only when privacy areas are asked for; otherwise
        // those categories stay Unsupported.
        if (includePrivacy)
        {
            Source(ApplicationSettingsPolicy.Category, () => Values(ApplicationSettingsPolicy.Key, "AddPP", "ExtractPP"));
            // Each rule's key paths are read as one group outside any transaction; a group whose
            // keys hold no values is skipped, and each remaining group becomes a single candidate.
            Add("trace-history", () => new[] { RegistryRules.RunMruRule, RegistryRules.TypedUrlsRule }
                .Select(rule => ReadGroup(rule, RegistryRules.GroupPaths(rule), null))
                .Where(group => group is not null && group.Keys.Any(k => k.Values.Count > 0))
                .Select(group => RegistryRules.GroupCandidate(group!)));
        }
        // A row is built for every catalog category, not only for those scanned; a category that
        // was never attempted is Unsupported.
        var coverage = RegistryRules.Catalog.Select(category =>
        {
            var found = items.Where(i => RegistryRules.Category(i) == category.Id).ToArray();
            var state = !covered.Contains(category.Id) ? RegistryCoverageState.Unsupported
                : partial.Contains(category.Id) ? RegistryCoverageState.Partial : RegistryCoverageState.Complete;
            var entry = new RegistryCoverage(category.Id, category.Name, state, found.Length, found.Count(RegistryRules.Eligible),
                state == RegistryCoverageState.Partial ? "Part of this area could not be read." :
                state == RegistryCoverageState.Unsupported ? "Not checked on this page." : "");
            // Rows are reported in catalog order only after all areas are read, because ToArray
            // runs this projection at the end.
            progress?.Report(entry);
            return entry;
        }).ToArray();
        return new RegistryScan(DateTime.UtcNow, items, warnings) { Coverage = coverage };
    }

    public RegistryCandidate Inspect(RegistryValueSnapshot value, IReadOnlyList<string> exclusions)
    {
        // Software-path values have their own inspection, which is given the same file probe.
        var rule = RegistryRules.Rule(value.Address);
        if (rule is not null && SoftwarePathsPolicy.IsRule(rule)) return SoftwarePathsPolicy.Inspect(value, Probe, exclusions);
        // Only the application-settings rule counts as privacy; every other value is judged by
        // whether what it names still exists.
        var purpose = rule == ApplicationSettingsPolicy.RuleId ? RegistryPurpose.Privacy : RegistryPurpose.InvalidReference;
        string target;
        try
        {
            if (rule is null)
            {
                // A value with no rule must be at an address RegistryPolicy supports and must
                // yield a target; either failure becomes an IOException caught below.
                if (!RegistryPolicy.IsSupported(value.Address)) throw new IOException(RegistryMessages.RuleUnsupported);
                if (!RegistryPolicy.TryTarget(value, out target, out var reason)) throw new IOException(reason);
            }
            else
            {
                RegistryRules.ValidateValue(value, rule);
                var name = value.Address.ValueName;
                // The target depends on the rule: validation results joined by "; " for settings,
                // the value name for file types and the compatibility store, the name before its
                // last dot for the MUI cache (for example "C:\App\tool.exe.FriendlyAppName" gives
                // "C:\App\tool.exe"), and RegistryResourcePolicy for the rest.
                target = rule == ApplicationSettingsPolicy.RuleId ? string.Join("; ", ApplicationSettingsPolicy.Validate(value))
                    : rule == FileTypesPolicy.RuleId || rule == RegistryRules.CompatRule ? name
                    : rule == RegistryRules.MuiRule ? name[..name.LastIndexOf('.')]
                    : RegistryResourcePolicy.Target(value, rule);
            }
        }
        catch (IOException error)
        {
            // Only IOException becomes an Unknown, non-removable candidate that carries the
            // message; any other exception leaves Inspect.
            return new(value, "", RegistryTargetState.Unknown, false, error.Message) { RuleId = rule, Purpose = purpose };
        }
        var fileTypes = rule == FileTypesPolicy.RuleId;
        // Privacy values always count as present; a file-type value is present when its ProgID is
        // registered in either hive, otherwise orphaned; every other value is probed as a path.
        var state = purpose == RegistryPurpose.Privacy ? RegistryTargetState.Present
            : fileTypes ? ClassRegistered(target) ? RegistryTargetState.Present : RegistryTargetState.OrphanedRegistration
            : Probe(target);
        // Exclusions match paths, so they are not applied to ProgIDs or privacy values.
        var excluded = !fileTypes && purpose != RegistryPurpose.Privacy && CleanupPolicy.IsExcluded(target, exclusions);
        // Only a missing target, an orphaned registration or a privacy value can be removed; a
        // target that is present, unavailable or unknown is kept.
        var removable = !excluded && (purpose == RegistryPurpose.Privacy || state is RegistryTargetState.MissingLocal or RegistryTargetState.OrphanedRegistration);
        return new(value, target, state, removable, excluded ? RegistryMessages.OutsideScanTitle
            : removable ? fileTypes ? FileTypesPolicy.Effect(value)
                : purpose == RegistryPurpose.Privacy ? "Saved history; removing it forgets these entries." : "What this value points to no longer exists."
            : state == RegistryTargetState.Present ? "What this value points to is present." : "What this value points to cannot be checked now.")
        { RuleId = rule, Purpose = purpose };
    }

    /// <summary>
    /// The address is checked before any key is opened.
    /// </summary>
    public IRegistryValueSession Open(RegistryAddress address, bool writable) => RegistryRules.AddressValid(address)
        ? new ValueSession(this, address, writable)
        : throw new IOException(RegistryMessages.ValueInvalid);

    /// <summary>
    /// The group snapshot is validated first, and the session keeps it so that later reads use the
    /// same key paths.
    /// </summary>
    public IRegistryGroupSession OpenGroup(RegistryGroupSnapshot expected, bool writable) =>
        RegistryRules.ValidateGroup(expected, out var reason) ? new GroupSession(expected) : throw new IOException(reason);

    public void ValidateFileTypes(RegistryValueSnapshot value, bool restoring)
    {
        FileTypesPolicy.Validate(value);
        // When removing, a ProgID that has been registered again since the scan is no longer
        // orphaned, so the entry is refused; a restore skips this check.
        if (!restoring && ClassRegistered(value.Address.ValueName))
            throw new IOException("The ProgID is registered again; its Open With entry is kept.");
    }

    /// <summary>
    /// Sends a shell change notification carrying no items; value sessions call it after changing a
    /// value in file-type scope.
    /// </summary>
    public void NotifyFileTypes() => SHChangeNotify(0x08000000, 0, 0, 0);

    public void ValidateSoftwarePaths(RegistryValueSnapshot value, bool restoring)
    {
        // The check applies to removals and restores alike: any running process with one of the
        // product's names blocks the change.
        foreach (var name in SoftwarePathsPolicy.ProcessNames(value.Address))
        {
            var running = Process.GetProcessesByName(name);
            // Only the count of matching processes is needed, so each Process object is disposed
            // at once.
            foreach (var process in running) process.Dispose();
            if (running.Length > 0) throw new IOException($"Close {SoftwarePathsPolicy.Product(value.Address)} first.");
        }
    }

    /// <summary>
    /// Maps the shortcut probe's result onto registry states; any other result becomes Unknown.
    /// </summary>
    private static RegistryTargetState Probe(string path) => ShortcutInspector.ProbeTarget(path) switch
    {
        ShortcutTargetState.MissingLocal => RegistryTargetState.MissingLocal,
        ShortcutTargetState.Present => RegistryTargetState.Present,
        ShortcutTargetState.Unavailable => RegistryTargetState.Unavailable,
        _ => RegistryTargetState.Unknown
    };

    /// <summary>
    /// A ProgID counts as registered when its Classes key opens in HKCU or HKLM in the 64-bit view.
    /// </summary>
    private static bool ClassRegistered(string progId) =>
        new[] { RegistryHiveScope.CurrentUser, RegistryHiveScope.LocalMachine }.Any(hive =>
        {
            try
            {
                using var key = RegistryNative.Open(RegistryNative.Root(hive), FileTypesPolicy.Classes + "\\" + progId, View, RegistryNative.KeyQueryValue);
                return true;
            }
            catch (FileNotFoundException) { return false; }
        });

    private static SafeRegistryHandle? OpenKey(string path, RegistryNative.Transaction? transaction = null, uint access = Listing)
    {
        // A missing key yields null; every other open failure propagates.
        try { return RegistryNative.Open(RegistryNative.Root(RegistryHiveScope.CurrentUser), path, View, access, transaction); }
        catch (FileNotFoundException) { return null; }
    }

    /// <summary>The named values of a key (every value when no name is given); a missing key or value is left out.</summary>
    private static List<RegistryValueSnapshot> Values(string path, params string[] names)
    {
        using var key = OpenKey(path);
        // A missing key gives an empty list rather than an error.
        if (key is null) return [];
        if (names.Length == 0)
        {
            // With no names given, up to 4096 value names are listed, and a listing that skipped
            // any throws instead of returning part of the key.
            names = RegistryNative.Enumerate(key, false, out var skipped, 4096);
            if (skipped) throw new IOException($"Not every value of {path} could be listed.");
        }
        var address = new RegistryAddress(RegistryHiveScope.CurrentUser, View, path, "");
        // Read returns null for a value that is absent, and OfType drops those nulls, so named
        // values that do not exist are left out.
        return [.. names.Select(name => RegistryNative.Read(key, address with { ValueName = name })).OfType<RegistryValueSnapshot>()];
    }

    internal static string[] Subkeys(string path)
    {
        using var key = OpenKey(path);
        // A missing key has no subkeys; up to 65,536 names are listed, and a truncated listing
        // throws.
        if (key is null) return [];
        var names = RegistryNative.Enumerate(key, true, out var skipped, 65_536);
        return skipped ? throw new IOException($"Not every key under {path} could be listed.") : names;
    }

    /// <summary>The group's keys that exist, each with all its values; null when none exists.</summary>
    internal static RegistryGroupSnapshot? ReadGroup(string rule, IEnumerable<string> paths, RegistryNative.Transaction? transaction)
    {
        var keys = new List<RegistryKeySnapshot>();
        foreach (var path in paths)
        {
            // Passing the transaction lets Change read the group inside the same transaction it
            // then writes in.
            using var key = OpenKey(path, transaction);
            if (key is null) continue;
            var address = new RegistryAddress(RegistryHiveScope.CurrentUser, View, path, "");
            var names = RegistryNative.Enumerate(key, false, out var skippedValues, 1024);
            var subkeys = RegistryNative.Enumerate(key, true, out var skippedKeys, 2000);
            // Limits of 1024 values and 2000 subkeys per key; a larger key is rejected instead of
            // being captured in part.
            if (skippedValues || skippedKeys) throw new IOException($"{path} holds more than a group may.");
            // A value that disappears between listing and reading throws, so a group snapshot
            // never quietly lacks a value.
            keys.Add(new(address, RegistryNative.Name(key), names.Select(name => RegistryNative.Read(key, address with { ValueName = name })
                ?? throw new IOException("A registry value vanished while it was read.")).ToArray(), subkeys));
        }
        // Null only when none of the paths exists, which the scan and the group session both rely
        // on.
        return keys.Count == 0 ? null : new RegistryGroupSnapshot(rule, keys);
    }

    /// <summary>One value: read returns null when the value or its key is absent.</summary>
    private sealed class ValueSession : IRegistryValueSession
    {
        private readonly CurrentUserRegistryBackend owner;
        private readonly RegistryAddress address;
        /// <summary>
        /// Null when the value's key did not exist at open time; Read then returns null despite its
        /// non-nullable type.
        /// </summary>
        private readonly SafeRegistryHandle? key;

        internal ValueSession(CurrentUserRegistryBackend owner, RegistryAddress address, bool writable)
        {
            (this.owner, this.address) = (owner, address);
            // The set-value right is asked for only when the session is writable.
            key = OpenKey(address.KeyPath, null, RegistryNative.KeyQueryValue | (writable ? RegistryNative.KeySetValue : 0));
        }

        /// <summary>
        /// Set just before the registry is written, after every check has passed, so a caller can
        /// tell a refusal from a change that may have happened.
        /// </summary>
        public bool CommitAttempted { get; private set; }

        public RegistryValueSnapshot Read() => (key is null ? null : RegistryNative.Read(key, address))!;

        public void Remove(RegistryCandidate expected, IReadOnlyList<string> exclusions, CancellationToken token, Action validateRequest)
        {
            // An absent value, including one whose key is missing, reads as null and fails this
            // comparison, so the delete below is reached only with an open key and an unchanged
            // value.
            if (Read()?.Fingerprint != expected.Original.Fingerprint) throw new IOException("The registry value changed since the preview was created.");
            // Cancellation and the caller's request check come after the fingerprint test and
            // before the write.
            token.ThrowIfCancellationRequested();
            validateRequest();
            CommitAttempted = true;
            RegistryNative.Delete(key!, address.ValueName);
            if (FileTypesPolicy.IsScope(address)) owner.NotifyFileTypes();
        }

        public void Restore(RegistryValueSnapshot expected, CancellationToken token, Action validateRequest)
        {
            // Restore only writes the value back; it does not create a missing key.
            if (key is null) throw new IOException("The registry key of this value no longer exists.");
            // An existing value at that name is never overwritten.
            if (Read() is not null) throw new IOException("A registry value already exists at the original location.");
            token.ThrowIfCancellationRequested();
            validateRequest();
            CommitAttempted = true;
            RegistryNative.Write(key, expected);
            if (FileTypesPolicy.IsScope(address)) owner.NotifyFileTypes();
        }

        public void Dispose() => key?.Dispose();
    }

    /// <summary>A group's keys changed in one registry transaction: every reviewed value goes (or comes back), or none.</summary>
    private sealed class GroupSession(RegistryGroupSnapshot opened) : IRegistryGroupSession
    {
        public bool CommitAttempted { get; private set; }

        /// <summary>
        /// Reads the same key paths again outside any transaction; the null-forgiving operator
        /// hides the case where none of the keys exists any more.
        /// </summary>
        public RegistryGroupSnapshot Read() => ReadGroup(opened.RuleId, opened.Keys.Select(k => k.Address.KeyPath), null)!;

        public void Remove(RegistryGroupSnapshot expected, CancellationToken token, Action validateRequest) => Change(expected, false, token, validateRequest);

        public void Restore(RegistryGroupSnapshot expected, CancellationToken token, Action validateRequest) => Change(expected, true, token, validateRequest);

        private void Change(RegistryGroupSnapshot group, bool restoring, CancellationToken token, Action validateRequest)
        {
            using var transaction = new RegistryNative.Transaction();
            // The current state is read inside the transaction so the check and the writes see the
            // same registry.
            var current = ReadGroup(group.RuleId, group.Keys.Select(k => k.Address.KeyPath), transaction);
            // A restore needs the keys to exist and to match the reviewed group by
            // RegistryRules.EmptyMatches; a removal needs an identical fingerprint.
            if (restoring ? current is null || !RegistryRules.EmptyMatches(group, current) : current?.Fingerprint != group.Fingerprint)
                throw new IOException("The registry group changed since it was reviewed.");
            foreach (var reviewed in group.Keys)
            {
                using var key = OpenKey(reviewed.Address.KeyPath, transaction, RegistryNative.KeyQueryValue | RegistryNative.KeySetValue)
                    ?? throw new IOException("A registry group key no longer exists.");
                // For recent-history rules only the values chosen by RecentHistoryPolicy are
                // changed; for other rules every reviewed value is.
                foreach (var value in RecentHistoryPolicy.IsRule(group.RuleId) ? RecentHistoryPolicy.RemovedValues(reviewed) : reviewed.Values)
                    if (restoring) RegistryNative.Write(key, value);
                    else RegistryNative.Delete(key, value.Address.ValueName);
            }
            // Cancellation and the request check come after the staged writes but before Commit,
            // so a late refusal leaves the transaction uncommitted.
            token.ThrowIfCancellationRequested();
            validateRequest();
            CommitAttempted = true;
            transaction.Commit();
        }

        /// <summary>
        /// Nothing to release: Change opens and disposes its own transaction and keys on each call.
        /// </summary>
        public void Dispose() { }
    }
}
