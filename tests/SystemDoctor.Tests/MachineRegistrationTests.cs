/*
 * Tests MachineRegistrationMaintenance over a fake HKLM backend and a fake msi.dll inventory, with
 * real backup records kept in a temp folder. Values cover fonts, image-file debugger entries and
 * SharedDlls counts. A SharedDlls value is only removable when a Windows Installer ownership proof
 * bound to its current data qualifies it. The tests follow scan, plan, remove, read backups,
 * restore and recovery check, and also check stale plans, values changed after scanning, malformed
 * records, and the CompletionUnknown flag when a record cannot be updated after a failure.
 */
using System.Text;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;
using static SystemDoctor.Core.RegistryMaintenance.MachineRegistrationPolicy;

namespace SystemDoctor.Tests;

public sealed class MachineRegistrationTests : IDisposable
{
    /// <summary>
    /// Owned is the only path the fake installer inventory reports as installed. Paths under
    /// C:\Gone count as missing in the fake backend.
    /// </summary>
    private const string Windows = @"C:\Windows", Owned = @"C:\Gone\old.dll";
    private readonly string folder = Directory.CreateTempSubdirectory("sd-machine-").FullName;

    public void Dispose() => Directory.Delete(folder, true);
    // As MachineRegistrationRuntime builds it, over doubles for HKLM and msi.dll (which lists Owned).
    private MachineRegistrationMaintenance Service(FakeBackend backend) =>
        new(backend, new MachineRegistrationRepository(new RegistryBackupStorage(folder)));

    [Fact]
    public async Task RemovesAnOwnedOrphanDllRestoresAndChecksIt()
    {
        var backend = new FakeBackend();
        // An owned orphan DLL, an unowned orphan DLL, and a font under the Windows root.
        var (gone, _, _) = (backend.Add(Dll(Owned, 1)), backend.Add(Dll(@"C:\Gone\unowned.dll", 1)), backend.Add(Font(@"C:\Windows\Fonts\arial.ttf")));
        var service = Service(backend);

        // Only the owned DLL is planned. The unowned DLL fails the ownership check, and the font
        // is present.
        var (plan, id) = (Plan(await service.ScanAsync([])), gone.Value.Address.Id);
        Assert.Equal(Owned, Assert.Single(plan.Items).Target);
        Assert.Equal(1, (await service.RemoveAsync(plan, [])).RemovedCount);
        Assert.DoesNotContain(id, backend.Values.Keys);

        var record = Assert.Single((await service.ReadBackupsAsync()).Entries);
        Assert.Equal((RegistryBackupState.Removed, SharedDllsRule), (record.State, record.RuleId));
        Assert.Equal(1, (await service.RestoreAsync(Restore(record))).RestoredCount);
        Assert.Equal(gone.Value.Fingerprint, backend.Values[id].Value.Fingerprint);
        // A known, restored record checks as Restored, while an unknown id checks as Failed.
        var check = await service.CheckRecoveryAsync([record.Id, Guid.NewGuid()]);
        Assert.Equal([RegistryActionState.Restored, RegistryActionState.Failed], check.Outcomes.Select(o => o.State));
        // Restoring the same record again is reported as already restored.
        Assert.Equal(RegistryMessages.MachineAlreadyRestored, (await service.RestoreAsync(Restore(record))).Outcomes.Single().Message);
    }

    [Fact]
    public void RulesAndSharedDllsNeedABoundOwnershipProof()
    {
        // A CurrentUser address gets no rule.
        Assert.Null(Rule(new(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, FontsKey, "a")));
        // A quoted debugger command resolves to the unquoted program path.
        var debugger = Value(IfeoKey + @"\app.exe", "Debugger", Text(@"""C:\Tools\dbg.exe"""));
        Assert.Equal((IfeoDebuggerRule, @"C:\Tools\dbg.exe"), (Rule(debugger.Address), Resolve(debugger, Windows).Target));
        // Refused in turn: a font file with a non-.ttf extension, an unquoted debugger path
        // containing a space, and a SharedDlls count stored as a string.
        foreach (var bad in new[] { Font(@"C:\Windows\Fonts\arial.otf"), Value(IfeoKey + @"\app.exe", "Debugger", Text(@"C:\My Tools\dbg.exe")), Value(SharedDllsKey, Owned, Text("1")) })
            Assert.Throws<IOException>(() => Resolve(bad, Windows));

        var backend = new FakeBackend();
        var (owned, unowned) = (backend.Add(Dll(Owned, 2)), backend.Add(Dll(@"C:\Gone\unowned.dll", 2)));
        Assert.True(SharedDllsPolicy.Qualified(owned));
        // Changing the count from 2 to 3 invalidates the proof, because the ownership was observed
        // against the value's Binding when it was added.
        Assert.False(SharedDllsPolicy.Qualified(owned with { Value = owned.Value with { Data = BitConverter.GetBytes(3) } }));
        // The repository refuses to create a record for a DLL that no installer owns.
        Assert.Throws<IOException>(() => new MachineRegistrationRepository(new RegistryBackupStorage(folder)).Create("machine", unowned));
    }

    [Fact]
    public async Task StaleAndChangedAreKeptCorruptRecordsSkipped()
    {
        var backend = new FakeBackend();
        backend.Add(Font(@"C:\Gone\gone.ttf"));
        var service = Service(backend);
        var plan = Plan(await service.ScanAsync([]));
        // A newer scan makes the plan stale. Here RemoveAsync throws an IOException carrying
        // PlanStale rather than returning an outcome.
        await service.ScanAsync([]);
        Assert.Equal(RegistryMessages.PlanStale, (await Assert.ThrowsAsync<IOException>(() => service.RemoveAsync(plan, []))).Message);

        var scan = await service.ScanAsync([]);
        // Same key and name, so this replaces the scanned font. Its Binding no longer matches,
        // nothing is removed, and the record stays NotPerformed.
        backend.Add(Font(@"C:\Gone\other.ttf"));
        var changed = await service.RemoveAsync(Plan(scan), []);
        Assert.Equal(0, changed.RemovedCount);
        Assert.Equal(RegistryBackupState.NotPerformed, Assert.Single((await service.ReadBackupsAsync()).Entries).State);

        File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + RegistryBackupRecord.FileExtension), "{ not json");
        // The unreadable record file is skipped with a single warning mentioning it is malformed.
        Assert.Contains("malformed", Assert.Single((await service.ReadBackupsAsync()).Warnings));
    }

    [Fact]
    public async Task OnlyARecordThatCannotBeUpdatedIsFlagged()
    {
        var backend = new FakeBackend();
        backend.Add(Font(@"C:\Gone\gone.ttf"));
        var service = Service(backend);
        // Overwrites every record file in the folder, including one written moments earlier for
        // the current operation.
        void Corrupt() { foreach (var file in Directory.GetFiles(folder)) File.WriteAllText(file, "{ not json"); }
        // Returns the state of the single outcome and whether its completion is unknown.
        static (RegistryActionState, bool) Of(RegistryOperationReport report) { var o = Assert.Single(report.Outcomes); return (o.State, o.CompletionUnknown); }
        async Task<(RegistryActionState, bool)> Removing() => Of(await service.RemoveAsync(Plan(await service.ScanAsync([])), []));
        // Assert.Single over the entries works because ReadBackupsAsync skips the record corrupted
        // in the first attempt.
        async Task<(RegistryActionState, bool)> Restoring() => Of(await service.RestoreAsync(Restore(Assert.Single((await service.ReadBackupsAsync()).Entries))));

        // During runs after validation and before the dictionary changes. Here it corrupts the
        // records and then throws, so the failure cannot be written back and completion is
        // reported as unknown.
        backend.During = () => { Corrupt(); throw new IOException("locked"); };
        Assert.Equal((RegistryActionState.Failed, true), await Removing());
        backend.During = null;
        // With the hook cleared, a fresh scan and removal succeed.
        Assert.Equal((RegistryActionState.Removed, false), await Removing());
        backend.During = () => throw new IOException("locked");
        // A plain failure, with the records still readable, is Failed with completion known.
        Assert.Equal((RegistryActionState.Failed, false), await Restoring());
    }

    /// <summary>
    /// Offers every scanned unit id to the planner, which keeps only removable items.
    /// </summary>
    private static RegistryRemovalPlan Plan(RegistryScan scan) => RegistryPolicy.Plan(scan, scan.Items.Select(i => i.UnitId), DateTime.UtcNow);
    private static RegistryRestorePlan Restore(RegistryBackupRecord record) => new(Guid.NewGuid(), DateTime.UtcNow, [RegistryRestoreRequest.FromBackup(record)]);
    private static RegistryValueSnapshot Font(string target) => Value(FontsKey, "Font", Text(target));
    /// <summary>
    /// The count is stored as its 4-byte DWord encoding.
    /// </summary>
    private static RegistryValueSnapshot Dll(string name, int n) => Value(SharedDllsKey, name, BitConverter.GetBytes(n), RegistryValueKind.DWord);
    /// <summary>
    /// UTF-16 text with a terminating null character.
    /// </summary>
    private static byte[] Text(string text) => Encoding.Unicode.GetBytes(text + "\0");

    private static RegistryValueSnapshot Value(string key, string name, byte[] data, uint kind = RegistryValueKind.String) =>
        new(new(RegistryHiveScope.LocalMachine, RegistryBitness.Registry64, key, name), key, kind, data);

    /// <summary>
    /// Reports a single installed component whose path is Owned.
    /// </summary>
    private sealed class FakeMsi : IWindowsInstallerInventoryApi
    {
        /// <summary>
        /// Component delegates to Client, so both enumerations yield the same single entry.
        /// </summary>
        public uint Component(uint i, StringBuilder code, out uint context, StringBuilder sid, ref uint n) => Client("", i, code, out context, sid, ref n);
        /// <summary>
        /// Index 0 returns success. Any later index returns 259, the Win32 no-more-items code,
        /// which ends the enumeration after one entry.
        /// </summary>
        public uint Client(string code, uint i, StringBuilder product, out uint context, StringBuilder sid, ref uint n) { context = 4; product.Append("{0}"); return i == 0 ? 0u : 259u; }
        /// <summary>
        /// Reports Owned in upper case, so the owned DLL only qualifies if the path match ignores
        /// case.
        /// </summary>
        public int Path(string product, string code, string sid, uint context, StringBuilder path, ref uint n) { path.Append(Owned.ToUpperInvariant()); return 2; }
    }

    private sealed class FakeBackend : IMachineRegistrationBackend
    {
        public readonly Dictionary<string, MachineRegistrationSnapshot> Values = [];
        public Action? During;
        private readonly WindowsInstallerOwnership ownership = new(new FakeMsi());

        public MachineRegistrationSnapshot Add(RegistryValueSnapshot value)
        {
            var s = new MachineRegistrationSnapshot(value, "", new([1], "O:BA", false), Windows, true);
            // Only DWord values, the SharedDlls counts, get an installer-ownership observation,
            // taken against the snapshot's Binding at the time it is added.
            return Values[value.Address.Id] = value.Kind != RegistryValueKind.DWord ? s
                : s with { InstallerOwnership = ownership.Observe(value.Address.ValueName, SharedDllsPolicy.Binding(s), true, default) };
        }

        public string ProfileId => "machine";
        public bool FixtureMode => true;
        public RegistryAccess CheckAccess() => new(true, "ok");
        public RegistryScan Scan(IReadOnlyList<string> e, IProgress<RegistryCoverage> p, CancellationToken t) => new(DateTime.UtcNow, [.. Values.Values.Select(v => Inspect(v, e))], []);
        public RegistryCandidate Inspect(MachineRegistrationSnapshot s, IReadOnlyList<string> e)
        {
            var l = Resolve(s.Value, s.WindowsRoot);
            // A value counts as missing when its target lies under C:\Gone.
            var gone = l.Target.StartsWith(@"C:\Gone\");
            // A missing target is removable, except that a SharedDlls value must also qualify by
            // its ownership proof.
            return new(s.Value, l.Target, gone ? RegistryTargetState.MissingLocal : RegistryTargetState.Present,
                gone && (l.RuleId != SharedDllsRule || SharedDllsPolicy.Qualified(s)), "") { RuleId = l.RuleId, MachineRegistration = s };
        }
        public void ValidateRestore(MachineRegistrationSnapshot s) => ValidateSnapshot(s);
        public IMachineRegistrationSession Open(RegistryAddress a, bool writable) => new Session(this, a.Id);

        private sealed class Session(FakeBackend owner, string id) : IMachineRegistrationSession
        {
            public bool CommitAttempted { get; private set; }
            public MachineRegistrationSnapshot Read() => owner.Values.GetValueOrDefault(id)!;
            public void Remove(MachineRegistrationSnapshot o, IReadOnlyList<string> e, CancellationToken t, Action validate)
            { if (SharedDllsPolicy.Binding(Read()) != SharedDllsPolicy.Binding(o)) throw new IOException("changed"); validate(); owner.During?.Invoke(); CommitAttempted = owner.Values.Remove(id); }
            /// <summary>
            /// TryAdd does not overwrite an existing value. CommitAttempted stays false when the id
            /// is already present.
            /// </summary>
            public void Restore(MachineRegistrationSnapshot o, CancellationToken t, Action validate) { validate(); owner.During?.Invoke(); CommitAttempted = owner.Values.TryAdd(id, o); }
            public void Dispose() { }
        }
    }
}
