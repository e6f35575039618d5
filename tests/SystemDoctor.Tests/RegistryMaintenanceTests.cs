using System.Text;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Tests;

public sealed class RegistryMaintenanceTests : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string folder = Directory.CreateTempSubdirectory("sd-registry-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task ScanRemoveWithBackupAndRestoreARunValue()
    {
        var backend = new FakeBackend();
        var value = backend.Add("Old", "\"C:\\Gone\\old.exe\" /min");
        var service = new RegistryMaintenanceService(backend, new RegistryBackupRepository(new FolderStorage(folder)));

        var scan = await service.ScanAsync([]);
        var plan = RegistryPolicy.Plan(scan, scan.Items.Select(i => i.UnitId), DateTime.UtcNow);
        var removed = await service.RemoveAsync(plan, []);

        Assert.Equal(1, removed.RemovedCount);
        Assert.Empty(backend.Values);
        var backups = await service.ReadBackupsAsync();
        var record = Assert.Single(backups.Entries);
        Assert.Equal(RegistryBackupState.Removed, record.State);

        var restored = await service.RestoreAsync(new RegistryRestorePlan(Guid.NewGuid(), DateTime.UtcNow, [RegistryRestoreRequest.FromBackup(record)]));
        Assert.Equal(1, restored.RestoredCount);
        Assert.Equal(value.Fingerprint, backend.Values.Single().Value.Fingerprint);
        Assert.Equal(RegistryBackupState.Restored, (await service.ReadBackupsAsync()).Entries.Single().State);
    }

    [Fact]
    public void RulesAdmitOnlyMissingTargetsInSupportedCurrentUserScope()
    {
        var value = Snapshot("App", "C:\\App\\app.exe");
        Assert.True(RegistryRules.Eligible(new RegistryCandidate(value, "", RegistryTargetState.MissingLocal, true, "")));
        Assert.False(RegistryRules.Eligible(new RegistryCandidate(value, "", RegistryTargetState.Present, true, "")));
        Assert.False(RegistryRules.Eligible(new RegistryCandidate(value, "", RegistryTargetState.MissingLocal, false, "")));
        Assert.True(RegistryRules.AddressValid(value.Address));
        Assert.False(RegistryRules.AddressValid(value.Address with { Hive = RegistryHiveScope.LocalMachine }));
        Assert.True(RegistryPolicy.IsSupported(value.Address));
        Assert.False(RegistryPolicy.IsSupported(value.Address with { Hive = RegistryHiveScope.LocalMachine }));
        Assert.False(RegistryPolicy.IsSupported(value.Address with { ValueName = "" }));

        Assert.True(RegistryPolicy.TryTarget(Snapshot("A", "\"C:\\Program Files\\A\\a.exe\" --tray"), out var target, out _));
        Assert.Equal("C:\\Program Files\\A\\a.exe", target);
        Assert.False(RegistryPolicy.TryTarget(Snapshot("B", "cmd /c start x"), out _, out _));
        Assert.False(RegistryPolicy.TryTarget(Snapshot("C", "%TEMP%\\c.exe"), out _, out _));
        Assert.False(RegistryRules.LocalPath("\\\\server\\share\\a.exe", true));

        Assert.Equal(RegistryTreeKind.ContextMenu, RegistryTreePolicy.Kind(ContextMenuPolicy.StaticRule));
        Assert.Equal(RegistryTreeKind.ComComponents, RegistryTreePolicy.Kind(ComComponentsPolicy.Rule));
        Assert.Equal(RegistryTreeKind.Uninstaller, RegistryTreePolicy.Kind(UninstallerPolicy.RuleId));
    }

    [Fact]
    public async Task StalePlansAndValuesChangedSinceTheScanAreRefused()
    {
        var backend = new FakeBackend();
        backend.Add("Old", "C:\\Gone\\old.exe");
        var service = new RegistryMaintenanceService(backend, new RegistryBackupRepository(new FolderStorage(folder)));
        var scan = await service.ScanAsync([]);

        Assert.Throws<InvalidOperationException>(() => RegistryPolicy.Plan(scan with { FinishedUtc = DateTime.UtcNow.AddMinutes(-30) }, [scan.Items[0].UnitId], DateTime.UtcNow));
        var plan = RegistryPolicy.Plan(scan, [scan.Items[0].UnitId], DateTime.UtcNow);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RemoveAsync(plan with { CreatedUtc = DateTime.UtcNow.AddHours(-1) }, []));

        backend.Add("Old", "C:\\Gone\\other.exe");
        var outcome = Assert.Single((await service.RemoveAsync(plan, [])).Outcomes);
        Assert.Equal(RegistryActionState.Failed, outcome.State);
        Assert.Single(backend.Values);
        Assert.Empty((await service.ReadBackupsAsync()).Entries);
    }

    [Fact]
    public void CorruptTamperedAndForeignBackupsBecomeWarnings()
    {
        var storage = new FolderStorage(folder);
        var repository = new RegistryBackupRepository(storage);
        var good = repository.Create("profile", Snapshot("Good", "C:\\Gone\\good.exe"));
        var tampered = repository.Create("profile", Snapshot("Tampered", "C:\\Gone\\t.exe"));
        var path = Path.Combine(folder, tampered.Id + RegistryBackupRecord.FileExtension);
        File.WriteAllText(path, File.ReadAllText(path).Replace("Tampered", "Tampered2"));
        File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + RegistryBackupRecord.FileExtension), "{ not json");
        var machine = Snapshot("Machine", "C:\\Gone\\m.exe");
        new RegistryBackupRepository(storage, allowStartupMachine: true).Create("profile", machine with { Address = machine.Address with { Hive = RegistryHiveScope.LocalMachine } });

        var read = repository.ReadAll(CancellationToken.None);
        Assert.Equal(good.Id, Assert.Single(read.Entries).Id);
        Assert.Equal(3, read.Warnings.Count);
        Assert.Throws<IOException>(() => repository.Update(good with { Checksum = "0" }, RegistryBackupState.Removed, ""));
    }

    [Fact]
    public async Task BackupPagesAreBoundedAndVerified()
    {
        var storage = new FolderStorage(folder) { Pages = 2 };
        var paged = new UninstallerMaintenance(new FakeBackend(), storage) { BackupPage = 1 };
        Assert.Empty((await paged.ReadBackupsAsync()).Entries);
        Assert.Equal(2, paged.BackupPageCount);
        Assert.Equal("Page 2 of 2 of the backup store", paged.BackupPageNotice);

        paged.BackupPage = 2;
        await Assert.ThrowsAsync<IOException>(() => paged.ReadBackupsAsync());
        Assert.Throws<ArgumentException>(() => new UninstallerMaintenance(new FakeBackend(), new NoPaging()));
    }

    private static RegistryValueSnapshot Snapshot(string name, string data) =>
        new(new RegistryAddress(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, RunKey, name), @"\REGISTRY\USER\S-1\" + RunKey,
            RegistryValueKind.String, Encoding.Unicode.GetBytes(data + "\0"));

    private sealed class FakeBackend : IRegistryBackend
    {
        public Dictionary<string, RegistryValueSnapshot> Values { get; } = [];
        public string ProfileId => "profile";
        public RegistryValueSnapshot Add(string name, string data) => Values[name] = Snapshot(name, data);
        public RegistryAccess CheckAccess() => new(true, "");
        public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) =>
            Task.FromResult(new RegistryScan(DateTime.UtcNow, Values.Values.Select(v => Inspect(v, exclusions)).ToArray(), []));
        public RegistryCandidate Inspect(RegistryValueSnapshot value, IReadOnlyList<string> exclusions) =>
            RegistryPolicy.TryTarget(value, out var target, out var reason)
                ? new(value, target, RegistryTargetState.MissingLocal, true, "The program is missing.")
                : new(value, "", RegistryTargetState.Unknown, false, reason);
        public IRegistryValueSession Open(RegistryAddress address, bool writable) => new Session(this, address.ValueName);

        private sealed class Session(FakeBackend owner, string name) : IRegistryValueSession
        {
            public bool CommitAttempted { get; private set; }
            public RegistryValueSnapshot Read() => owner.Values.GetValueOrDefault(name)!;
            public void Remove(RegistryCandidate expected, IReadOnlyList<string> exclusions, CancellationToken token, Action validateRequest)
            { validateRequest(); CommitAttempted = true; owner.Values.Remove(name); }
            public void Restore(RegistryValueSnapshot expected, CancellationToken token, Action validateRequest)
            { validateRequest(); CommitAttempted = true; owner.Values[name] = expected; }
            public void Dispose() { }
        }
    }

    private class NoPaging : IRegistryBackupStorage
    {
        public void Write(Guid id, byte[] data, bool replace) => throw new NotSupportedException();
        public byte[] Read(Guid id) => throw new NotSupportedException();
        public IRegistryBackupLease AcquireRead(Guid id) => throw new NotSupportedException();
        public RegistryBackupListing List(CancellationToken token) => throw new NotSupportedException();
    }

    /// <summary>One JSON file per backup in a temp folder, as the app's storage keeps them.</summary>
    private sealed class FolderStorage(string folder) : IRegistryBackupStorage, IRegistryBackupStoragePaging
    {
        public int Pages { get; init; } = 1;
        private string File(Guid id) => Path.Combine(folder, id + RegistryBackupRecord.FileExtension);
        public void Write(Guid id, byte[] data, bool replace)
        {
            if (!replace && System.IO.File.Exists(File(id))) throw new IOException("The backup already exists.");
            System.IO.File.WriteAllBytes(File(id), data);
        }
        public byte[] Read(Guid id) => System.IO.File.ReadAllBytes(File(id));
        public IRegistryBackupLease AcquireRead(Guid id) => new Lease(Read(id));
        public RegistryBackupListing List(CancellationToken token) =>
            new(Directory.GetFiles(folder, "*" + RegistryBackupRecord.FileExtension).Select(f => Guid.Parse(Path.GetFileNameWithoutExtension(f))).ToArray(), false, []);
        public RegistryBackupStoragePage ListPage(int page, CancellationToken token) => new(page == 0 ? List(token) : new([], false, []), page, Pages);
        private sealed record Lease(byte[] Content) : IRegistryBackupLease { public void Dispose() { } }
    }
}
