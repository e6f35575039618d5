using System.Text;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.StartupManagement;

namespace SystemDoctor.Tests;

public sealed class RecentHistoryTests : IDisposable
{
    private const string Docs = RecentHistoryPolicy.ExplorerRoot + @"\.docx";
    private const string Word = RecentHistoryPolicy.OfficeRoot + @"\16.0\Word\File MRU";
    private readonly string folder = Directory.CreateTempSubdirectory("sd-recent-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // As the Recent history page builds it: backups in StartupBackupStorage under history-backups, this profile's only.
    private RegistryMaintenanceService Service(FakeBackend backend) =>
        new(backend, new RegistryBackupRepository(new StartupBackupStorage(Path.Combine(folder, "history-backups"), false), false, false), null, true);

    [Fact]
    public async Task AnMruListIsBackedUpClearedAndRestored()
    {
        var list = Key(Docs, Value(Docs, "0", RegistryValueKind.Binary, [1, 2]), Value(Docs, "MRUList", RegistryValueKind.String, Text("a")),
            Value(Docs, "MRUListEx", RegistryValueKind.Binary, [0, 0, 0, 0]), Value(Docs, "ViewStream", RegistryValueKind.Binary, [9]));
        var backend = new FakeBackend(list, Key(RecentHistoryPolicy.ExplorerRoot + @"\Folder", Value(RecentHistoryPolicy.ExplorerRoot + @"\Folder", "ViewStream", RegistryValueKind.Binary, [9])));
        var service = Service(backend);

        var scan = await service.ScanAsync([], true);
        var item = Assert.Single(scan.Items);
        var removed = await service.RemoveAsync(RegistryPolicy.Plan(scan, [item.UnitId], DateTime.UtcNow), []);

        Assert.Equal(RegistryActionState.Removed, Assert.Single(removed.Outcomes).State);
        Assert.Equal(["ViewStream"], backend.Keys[Docs].Values.Select(v => v.Address.ValueName));
        var record = Assert.Single((await service.ReadBackupsAsync()).Entries);
        Assert.Equal((RegistryBackupState.Removed, Docs), (record.State, RecentHistoryPolicy.PathFor(record.RuleId!)));
        var restored = await service.RestoreAsync(new(Guid.NewGuid(), DateTime.UtcNow, [RegistryRestoreRequest.FromBackup(record)]));
        Assert.Equal(RegistryActionState.Restored, Assert.Single(restored.Outcomes).State);
        Assert.Equal(new RegistryGroupSnapshot(item.RuleId!, [list]).Fingerprint, new RegistryGroupSnapshot(item.RuleId!, [backend.Keys[Docs]]).Fingerprint);
    }

    [Fact]
    public void PolicyTakesOnlyTheRecentListsAndKeepsPinnedOfficeEntries()
    {
        var dialogs = RecentHistoryPolicy.DialogRoot;
        foreach (var key in new[] { RecentHistoryPolicy.ExplorerRoot, Docs, dialogs + @"\OpenSavePidlMRU\docx", dialogs + @"\LastVisitedPidlMRU", Word,
                     RecentHistoryPolicy.OfficeRoot + @"\15.0\Excel\User MRU\ADAL_1\Place MRU" })
            Assert.True(RecentHistoryPolicy.IsKey(key), key);
        foreach (var key in new[] { Docs + @"\deeper", dialogs + @"\LastVisitedPidlMRU\x", dialogs + @"\CIDSizeMRU", RegistryRules.RunMruKey,
                     RecentHistoryPolicy.OfficeRoot + @"\16.0\Outlook\File MRU", RecentHistoryPolicy.OfficeRoot + @"\12.0\Word\File MRU",
                     RecentHistoryPolicy.OfficeRoot + @"\16.0\Word\User MRU\ADAL_1\Other" })
            Assert.False(RecentHistoryPolicy.IsKey(key), key);
        Assert.Throws<IOException>(() => RecentHistoryPolicy.RuleFor(RegistryRules.RunMruKey));
        Assert.Throws<IOException>(() => RecentHistoryPolicy.PathFor(RecentHistoryPolicy.Prefix + @"Software\Other"));

        // As Office writes them: "Item N" names, the flags, time, optional [O...] part and path as REG_SZ data.
        var office = Key(Word, Value(Word, "Item 1", RegistryValueKind.String, Text(@"[F00000000][T01D7A1B2C3D4E5F6]*C:\Docs\a.docx")),
            Value(Word, "Item 2", RegistryValueKind.String, Text(@"[F00000000][T01D7A1B2C3D4E5F6][O00000000]*C:\Docs\b.docx")),
            Value(Word, "Item 3", RegistryValueKind.String, Text(@"[F00000001][T01D7A1B2C3D4E5F6][O00000000]*C:\Docs\pinned.docx")),
            Value(Word, "Item 4", RegistryValueKind.Binary, [1]),
            Value(Word, "Max Display", RegistryValueKind.DWord, [25, 0, 0, 0]));
        Assert.Equal(["Item 1", "Item 2"], RecentHistoryPolicy.RemovedValues(office).Select(v => v.Address.ValueName));
        var cleaned = RecentHistoryPolicy.Cleaned(new(RecentHistoryPolicy.RuleFor(Word), [office]));
        Assert.Equal(["Item 3", "Item 4", "Max Display"], cleaned.Keys[0].Values.Select(v => v.Address.ValueName));
    }

    [Fact]
    public async Task ChangedListsAndCorruptBackupsAreRefused()
    {
        var list = Key(Docs, Value(Docs, "0", RegistryValueKind.Binary, [1]));
        var backend = new FakeBackend(list);
        var service = Service(backend);
        var scan = await service.ScanAsync([], true);
        backend.Keys[Docs] = Key(Docs, Value(Docs, "0", RegistryValueKind.Binary, [1]), Value(Docs, "1", RegistryValueKind.Binary, [2]));

        var changed = await service.RemoveAsync(RegistryPolicy.Plan(scan, [scan.Items[0].UnitId], DateTime.UtcNow), []);
        Assert.Equal(RegistryActionState.Failed, Assert.Single(changed.Outcomes).State);
        Assert.Equal(2, backend.Keys[Docs].Values.Count);

        var corrupt = Guid.NewGuid();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "history-backups")).FullName, corrupt + RegistryBackupRecord.FileExtension), "{ not json");
        var read = await service.ReadBackupsAsync();
        Assert.Empty(read.Entries);
        Assert.Single(read.Warnings);
    }

    private static byte[] Text(string text) => Encoding.Unicode.GetBytes(text + "\0");

    private static RegistryValueSnapshot Value(string key, string name, uint kind, byte[] data) =>
        new(new(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, key, name), @"\REGISTRY\USER\S-1\" + key, kind, data);

    private static RegistryKeySnapshot Key(string path, params RegistryValueSnapshot[] values) =>
        new(new(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, path, ""), @"\REGISTRY\USER\S-1\" + path, values, []);

    /// <summary>Stands in for the Windows recently-used lists: one group per key, changed as RecentHistoryPolicy cleans it.</summary>
    private sealed class FakeBackend(params RegistryKeySnapshot[] keys) : IRegistryBackend, IRegistryGroupBackend
    {
        public Dictionary<string, RegistryKeySnapshot> Keys { get; } = keys.ToDictionary(k => k.Address.KeyPath);
        public string ProfileId => "me";
        public RegistryAccess CheckAccess() => new(true, "");
        public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) =>
            Task.FromResult(new RegistryScan(DateTime.UtcNow, Keys.Values.Where(k => RecentHistoryPolicy.RemovedValues(k).Count > 0)
                .Select(k => RegistryRules.GroupCandidate(new(RecentHistoryPolicy.RuleFor(k.Address.KeyPath), [k]))).ToArray(), []));
        public RegistryCandidate Inspect(RegistryValueSnapshot value, IReadOnlyList<string> exclusions) => throw new IOException();
        public IRegistryValueSession Open(RegistryAddress address, bool writable) => throw new IOException();
        public IRegistryGroupSession OpenGroup(RegistryGroupSnapshot expected, bool writable) => new Session(this, expected.Keys[0].Address.KeyPath, expected.RuleId);

        private sealed class Session(FakeBackend owner, string path, string rule) : IRegistryGroupSession
        {
            public bool CommitAttempted { get; private set; }
            public RegistryGroupSnapshot Read() => new(rule, [owner.Keys[path]]);
            public void Remove(RegistryGroupSnapshot expected, CancellationToken token, Action validateRequest) => Change(RecentHistoryPolicy.Cleaned(expected), validateRequest);
            public void Restore(RegistryGroupSnapshot expected, CancellationToken token, Action validateRequest) => Change(expected, validateRequest);
            private void Change(RegistryGroupSnapshot to, Action validateRequest) { validateRequest(); CommitAttempted = true; owner.Keys[path] = to.Keys[0]; }
            public void Dispose() { }
        }
    }
}
