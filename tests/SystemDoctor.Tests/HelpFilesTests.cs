/*
 * Tests HelpFilesMaintenance, which scans registered help-file locations under two HKLM keys
 * through an IHelpFilesBackend, removes broken ones, and keeps backup records it can restore from.
 * A fake backend holds values in a dictionary and counts any directory outside C:\Windows as
 * missing, while the real repository writes records to a temp folder. The tests follow scan, plan
 * with RegistryPolicy.Plan, remove, read backups and restore. They also check that valid, stale or
 * changed locations are kept, and that corrupt record files are skipped with a warning.
 * HelpFilesPolicy is also tested directly for canonical paths, rule lookup and resolution.
 */
using System.Text;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;

namespace SystemDoctor.Tests;

public sealed class HelpFilesTests : IDisposable
{
    /// <summary>
    /// The fake backend treats directories under this root as present and every other directory as
    /// missing.
    /// </summary>
    private const string Windows = @"C:\Windows";
    private readonly string folder = Directory.CreateTempSubdirectory("sd-help-files-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // As HelpFilesRuntime builds it, over a test double for the HKLM help keys.
    private HelpFilesMaintenance Service(FakeBackend backend) =>
        new(backend, new HelpFilesRepository(new RegistryBackupStorage(folder)));

    [Fact]
    public async Task ScanRemovesABrokenLocationWithItsRecordAndRestoresIt()
    {
        var backend = new FakeBackend();
        // This location lies outside the Windows root, so the scan marks it removable. here.chm
        // below it stays present.
        var gone = backend.Add(HelpFilesPolicy.WinHelpKey, "gone.hlp", @"C:\Old\Help");
        backend.Add(HelpFilesPolicy.HtmlKey, "here.chm", @"C:\Windows\Help");
        var service = Service(backend);

        var scan = await service.ScanAsync([]);
        Assert.Equal(2, scan.Items.Count);
        // The plan is offered every unit id but keeps only the removable one.
        var plan = RegistryPolicy.Plan(scan, scan.Items.Select(i => i.UnitId), DateTime.UtcNow);
        Assert.Equal("gone.hlp", Assert.Single(plan.Items).Original.Address.ValueName);
        Assert.Equal(1, (await service.RemoveAsync(plan, [])).RemovedCount);
        Assert.DoesNotContain(gone.Value.Address.Id, backend.Values.Keys);

        var record = Assert.Single((await service.ReadBackupsAsync()).Entries);
        Assert.Equal((RegistryBackupState.Removed, HelpFilesPolicy.WinRule), (record.State, record.RuleId));
        // The restore plan is built straight from the stored backup record.
        var restored = await service.RestoreAsync(new(Guid.NewGuid(), DateTime.UtcNow, [RegistryRestoreRequest.FromBackup(record)]));
        Assert.Equal(1, restored.RestoredCount);
        // The restored value carries the fingerprint of the value that was removed.
        Assert.Equal(gone.Fingerprint, backend.Values[gone.Value.Address.Id].Fingerprint);
        Assert.Equal(RegistryBackupState.Restored, (await service.ReadBackupsAsync()).Entries.Single().State);
    }

    [Fact]
    public void PolicyCanonicalisesDirectoriesAndKeepsLocationsInTheirRules()
    {
        // Surrounding spaces and a trailing backslash are trimmed.
        Assert.Equal(@"C:\Windows\Help", HelpFilesPolicy.CanonicalDirectory(@" C:\Windows\Help\ "));
        // Refused in turn: a UNC share, a relative path, a path with a .. segment, and an
        // unexpanded environment variable.
        foreach (var bad in new[] { @"\\server\help", @"Help\Files", @"C:\Windows\..\Help", "%SystemRoot%\\Help" })
            Assert.Throws<IOException>(() => HelpFilesPolicy.CanonicalDirectory(bad));
        // A CurrentUser address gets no rule. A LocalMachine address in the 32-bit view still maps
        // to its rule on the next line.
        Assert.Null(HelpFilesPolicy.Rule(new(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, HelpFilesPolicy.WinHelpKey, "a.hlp")));
        Assert.Equal(HelpFilesPolicy.HtmlRule, HelpFilesPolicy.Rule(new(RegistryHiveScope.LocalMachine, RegistryBitness.Registry32, HelpFilesPolicy.HtmlKey, "a.chm")));

        // An ExpandString value has %SystemRoot% resolved against the given Windows root.
        var expanded = HelpFilesPolicy.Resolve(Value(HelpFilesPolicy.WinHelpKey, "a.hlp", @"%SystemRoot%\Help", RegistryValueKind.ExpandString), Windows);
        Assert.Equal(@"C:\Windows\Help", expanded.Directory);
        // Refused in turn: a variable other than SystemRoot, a .chm name under the WinHelp key,
        // and a Binary value kind.
        Assert.Throws<IOException>(() => HelpFilesPolicy.Resolve(Value(HelpFilesPolicy.WinHelpKey, "a.hlp", @"%TEMP%\Help", RegistryValueKind.ExpandString), Windows));
        Assert.Throws<IOException>(() => HelpFilesPolicy.Resolve(Value(HelpFilesPolicy.WinHelpKey, "a.chm", @"C:\Help"), Windows));
        Assert.Throws<IOException>(() => HelpFilesPolicy.Resolve(Value(HelpFilesPolicy.HtmlKey, "a.chm", @"C:\Help", RegistryValueKind.Binary), Windows));
    }

    [Fact]
    public async Task ValidStaleAndChangedLocationsAreNotRemovedAndCorruptRecordsAreSkipped()
    {
        var backend = new FakeBackend();
        backend.Add(HelpFilesPolicy.WinHelpKey, "gone.hlp", @"C:\Old\Help");
        backend.Add(HelpFilesPolicy.HtmlKey, "here.chm", @"C:\Windows\Help");
        var service = Service(backend);
        var scan = await service.ScanAsync([]);
        // The location under the Windows root, which the scan marks as not removable.
        var valid = scan.Items.Single(i => !i.CanRemove);

        // Putting a non-removable candidate into a hand-built plan yields a Failed outcome, and
        // nothing is removed.
        var forced = await service.RemoveAsync(new(Guid.NewGuid(), scan.FinishedUtc, [valid]), []);
        Assert.Equal(RegistryActionState.Failed, Assert.Single(forced.Outcomes).State);
        var plan = RegistryPolicy.Plan(scan, scan.Items.Select(i => i.UnitId), DateTime.UtcNow);
        // A newer scan makes the earlier plan stale, and the outcome message says so.
        await service.ScanAsync([]);
        Assert.Equal(RegistryMessages.PlanStale, Assert.Single((await service.RemoveAsync(plan, [])).Outcomes).Message);
        // A plan dated an hour back throws instead of returning outcomes.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RemoveAsync(plan with { CreatedUtc = DateTime.UtcNow.AddHours(-1) }, []));

        scan = await service.ScanAsync([]);
        // Adding under the same key and name replaces the entry with a different directory, so its
        // fingerprint no longer matches the scan. Removal fails and both values remain.
        backend.Add(HelpFilesPolicy.WinHelpKey, "gone.hlp", @"C:\Older\Help");
        var changed = await service.RemoveAsync(RegistryPolicy.Plan(scan, scan.Items.Select(i => i.UnitId), DateTime.UtcNow), []);
        Assert.Equal(RegistryActionState.Failed, Assert.Single(changed.Outcomes).State);
        Assert.Equal(2, backend.Values.Count);

        // A record file that is not JSON yields no entry and a single warning mentioning
        // corruption.
        File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + RegistryBackupRecord.FileExtension), "{ not json");
        var read = await service.ReadBackupsAsync();
        Assert.Empty(read.Entries);
        Assert.Contains("corrupt", Assert.Single(read.Warnings));
    }

    /// <summary>
    /// Stores the text as UTF-16 bytes with a terminating null character, together with a native
    /// \REGISTRY\MACHINE path.
    /// </summary>
    private static RegistryValueSnapshot Value(string key, string name, string data, uint kind = RegistryValueKind.String) =>
        new(new(RegistryHiveScope.LocalMachine, RegistryBitness.Registry64, key, name), @"\REGISTRY\MACHINE\" + key, kind, Encoding.Unicode.GetBytes(data + "\0"));

    /// <summary>
    /// A dictionary-backed backend keyed by address id. Each session reads and changes one entry.
    /// </summary>
    private sealed class FakeBackend : IHelpFilesBackend
    {
        public readonly Dictionary<string, HelpFilesSnapshot> Values = [];
        private int scans;

        public HelpFilesSnapshot Add(string key, string name, string data)
        {
            var snapshot = new HelpFilesSnapshot(Value(key, name, data), "", new([1], "O:BA", false), Windows, true);
            // The same key and name give the same id, so adding again replaces the stored
            // snapshot.
            return Values[snapshot.Value.Address.Id] = snapshot;
        }

        public string ProfileId => "machine";
        public bool FixtureMode => true;
        public RegistryAccess CheckAccess() => new(true, "ok");
        public RegistryScan Scan(IReadOnlyList<string> exclusions, IProgress<RegistryCoverage> progress, CancellationToken token) =>
            new(DateTime.UtcNow.AddTicks(-1000 * ++scans), [.. Values.Values.Select(v => Inspect(v, exclusions))], []);
        public RegistryCandidate Inspect(HelpFilesSnapshot snapshot, IReadOnlyList<string> exclusions)
        {
            HelpFilesPolicy.ValidateSnapshot(snapshot);
            var location = HelpFilesPolicy.Resolve(snapshot.Value, snapshot.WindowsRoot);
            // Presence is decided only by a case-insensitive prefix check against the Windows
            // root.
            var missing = !location.Directory.StartsWith(Windows, StringComparison.OrdinalIgnoreCase);
            return new(snapshot.Value, location.Target, missing ? RegistryTargetState.MissingLocal : RegistryTargetState.Present, missing, "")
            { RuleId = location.RuleId, Help = snapshot };
        }
        public void ValidateRestore(HelpFilesSnapshot snapshot) => HelpFilesPolicy.ValidateSnapshot(snapshot);
        public IHelpFilesSession Open(RegistryAddress address, bool writable) => new Session(this, address.Id);

        private sealed class Session(FakeBackend owner, string id) : IHelpFilesSession
        {
            public bool CommitAttempted { get; private set; }
            /// <summary>
            /// A removed id yields null despite the null-forgiving operator, which is why Remove
            /// compares with ?. below.
            /// </summary>
            public HelpFilesSnapshot Read() => owner.Values.GetValueOrDefault(id)!;
            public void Remove(HelpFilesSnapshot original, IReadOnlyList<string> exclusions, CancellationToken token, Action validate)
            {
                // Removal is refused when the current value's fingerprint differs from the one
                // planned, including when the value is already gone.
                if (Read()?.Fingerprint != original.Fingerprint) throw new IOException("changed");
                // The service's validate callback runs before CommitAttempted is set and before
                // the dictionary changes.
                validate();
                CommitAttempted = true;
                owner.Values.Remove(id);
            }
            public void Restore(HelpFilesSnapshot original, CancellationToken token, Action validate)
            {
                validate();
                CommitAttempted = true;
                // Restore overwrites whatever is stored under the id.
                owner.Values[id] = original;
            }
            public void Dispose() { }
        }
    }
}
