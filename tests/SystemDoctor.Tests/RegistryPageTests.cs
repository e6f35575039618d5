using System.Text;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;

namespace SystemDoctor.Tests;

/// <summary>
/// Each test gets its own temporary backup folder, and Dispose deletes it recursively, so backups
/// never carry over from one test to the next.
/// </summary>
public sealed class RegistryPageTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("sd-registry-page-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // As the Registry page builds it: the current user's values, backups in RegistryBackupStorage, own profile only.
    private RegistryMaintenanceService Service(FakeBackend backend) =>
        new(backend, new RegistryBackupRepository(new RegistryBackupStorage(folder)), null, true);

    [Fact]
    public async Task ScanRemovesAMuiCacheValueAfterABackupAndRestoresIt()
    {
        var backend = new FakeBackend();
        // The fake marks every MUI target as missing, so this value is always a removal candidate.
        // The returned snapshot is kept for the fingerprint check after the restore.
        var value = backend.Add(Mui(@"C:\Gone\app.exe"));
        var service = Service(backend);

        var scan = await service.ScanAsync([]);
        Assert.Equal("recently-executed-names", RegistryRules.Category(Assert.Single(scan.Items)));
        // Every scanned unit is selected, and the plan is stamped now so it counts as fresh.
        var removed = await service.RemoveAsync(RegistryPolicy.Plan(scan, scan.Items.Select(i => i.UnitId), DateTime.UtcNow), []);

        Assert.Equal(1, removed.RemovedCount);
        // The fake session removes the value by Address.Id, so an empty dictionary means the
        // removal reached the backend.
        Assert.Empty(backend.Values);
        var record = Assert.Single((await service.ReadBackupsAsync()).Entries);
        Assert.Equal(RegistryBackupState.Removed, record.State);
        var restored = await service.RestoreAsync(new(Guid.NewGuid(), DateTime.UtcNow, [RegistryRestoreRequest.FromBackup(record)]));
        Assert.Equal(1, restored.RestoredCount);
        // The restore has to bring back the same value, checked by fingerprint rather than just by
        // name.
        Assert.Equal(value.Fingerprint, backend.Values.Single().Value.Fingerprint);
    }

    [Fact]
    public void StoragePagesHoldTheNewest200AndStopUnsafeNames()
    {
        var storage = new RegistryBackupStorage(folder);
        Assert.Empty(storage.List(CancellationToken.None).Ids);
        // This makes 201 well-named files, file i being i minutes old. Paging 200 per page gives 2
        // pages, and the oldest file falls alone on page 1.
        for (var i = 0; i < 201; i++)
        {
            var path = Path.Combine(folder, Guid.NewGuid() + RegistryBackupRecord.FileExtension);
            File.WriteAllText(path, "{}");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-i));
        }
        // A name that does not parse as an id is never listed as an id. It shows up only as a
        // warning on the page that holds it.
        var unsafeName = Path.Combine(folder, "not-an-id" + RegistryBackupRecord.FileExtension);
        File.WriteAllText(unsafeName, "{}");
        File.SetLastWriteTimeUtc(unsafeName, DateTime.UtcNow.AddDays(-1));

        var first = storage.ListPage(0, CancellationToken.None);
        Assert.Equal((0, 2, 200), (first.Page, first.PageCount, first.Listing.Ids.Count));
        Assert.True(storage.List(CancellationToken.None).Truncated);
        // A page past the end is clamped to the last page, here page 1.
        var last = storage.ListPage(5, CancellationToken.None);
        Assert.Equal(1, last.Page);
        Assert.Single(last.Listing.Ids);
        Assert.Single(last.Listing.Warnings);
        Assert.Throws<IOException>(() => storage.Write(Guid.Empty, [], false));
        // Writing over an existing id without replace has to fail.
        Assert.Throws<IOException>(() => storage.Write(first.Listing.Ids[0], [1], false));
    }

    [Fact]
    public async Task CorruptForeignAndReturnedValuesAreNotRestored()
    {
        var backend = new FakeBackend();
        backend.Add(Mui(@"C:\Gone\app.exe"));
        var service = Service(backend);
        var scan = await service.ScanAsync([]);
        await service.RemoveAsync(RegistryPolicy.Plan(scan, [scan.Items[0].UnitId], DateTime.UtcNow), []);
        // Three foreign files are added: malformed JSON, 600,000 zero bytes, and a record made for
        // profile "other" while the fake's profile is "profile". Each must become a warning, not
        // an entry.
        File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + RegistryBackupRecord.FileExtension), "{ not json");
        File.WriteAllBytes(Path.Combine(folder, Guid.NewGuid() + RegistryBackupRecord.FileExtension), new byte[600_000]);
        new RegistryBackupRepository(new RegistryBackupStorage(folder)).Create("other", new RegistryCandidate(Mui(@"C:\Gone\other.exe"), "", RegistryTargetState.MissingLocal, true, "") { RuleId = RegistryRules.MuiRule });

        var read = await service.ReadBackupsAsync();
        var record = Assert.Single(read.Entries);
        Assert.Equal(3, read.Warnings.Count);

        // The same address exists again, so the restore target is occupied. The service must
        // refuse before the session's Restore, because this fake's Restore would overwrite without
        // checking.
        var value = backend.Add(Mui(@"C:\Gone\app.exe"));
        var outcome = Assert.Single((await service.RestoreAsync(new(Guid.NewGuid(), DateTime.UtcNow, [RegistryRestoreRequest.FromBackup(record)]))).Outcomes);
        Assert.Equal(RegistryActionState.Failed, outcome.State);
        Assert.Equal(value, backend.Values.Single().Value);
        // A failed restore leaves the backup in the Removed state, so it can be tried again.
        Assert.Equal(RegistryBackupState.Removed, (await service.ReadBackupsAsync()).Entries.Single().State);
    }

    [Fact]
    public void AppPathsAndSoftwarePathsAreInTheirRules()
    {
        var appPath = new RegistryAddress(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, RegistryPolicy.AppPathsKey + @"\tool.exe", "");
        Assert.True(RegistryPolicy.IsSupported(appPath));
        // Only an App Paths subkey with a .exe name is supported.
        Assert.False(RegistryPolicy.IsSupported(appPath with { KeyPath = RegistryPolicy.AppPathsKey + @"\tool.txt" }));
        var history = new RegistryValueSnapshot(appPath with { KeyPath = SoftwarePathsPolicy.HyperSnapKey, ValueName = "Image1" }, "native", RegistryValueKind.String, []);
        var item = new RegistryCandidate(history, "", RegistryTargetState.MissingLocal, true, "") { RuleId = SoftwarePathsPolicy.Rule(history.Address) };
        Assert.Equal("Software path registrations", RegistryRules.CategoryName(item));
    }

    /// <summary>
    /// The value name is the program path plus ".FriendlyAppName", and the data is UTF-16 text. For
    /// example, @"C:\Gone\app.exe" becomes the name @"C:\Gone\app.exe.FriendlyAppName".
    /// </summary>
    private static RegistryValueSnapshot Mui(string program) =>
        new(new RegistryAddress(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, RegistryRules.MuiKey, program + ".FriendlyAppName"),
            @"\REGISTRY\USER\S-1\" + RegistryRules.MuiKey, RegistryValueKind.String, Encoding.Unicode.GetBytes("App\0"));

    /// <summary>Stands in for the Windows value backend: values in memory, MUI targets always missing.</summary>
    private sealed class FakeBackend : IRegistryBackend
    {
        /// <summary>
        /// Values are keyed by Address.Id, so adding a value at the same address replaces the old
        /// one.
        /// </summary>
        public Dictionary<string, RegistryValueSnapshot> Values { get; } = [];
        public string ProfileId => "profile";
        public RegistryValueSnapshot Add(RegistryValueSnapshot value) => Values[value.Address.Id] = value;
        public RegistryAccess CheckAccess() => new(true, "");
        public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) =>
            Task.FromResult(new RegistryScan(DateTime.UtcNow, Values.Values.Select(v => Inspect(v, exclusions)).ToArray(), []));
        public RegistryCandidate Inspect(RegistryValueSnapshot value, IReadOnlyList<string> exclusions)
        {
            // Each value still passes the MUI rule's validation before it becomes a candidate.
            RegistryRules.ValidateValue(value, RegistryRules.MuiRule);
            // The suffix is stripped to get the target, so @"C:\Gone\app.exe.FriendlyAppName"
            // gives @"C:\Gone\app.exe".
            return new(value, value.Address.ValueName[..^".FriendlyAppName".Length], RegistryTargetState.MissingLocal, true, "") { RuleId = RegistryRules.MuiRule };
        }
        public IRegistryValueSession Open(RegistryAddress address, bool writable) => new Session(this, address.Id);

        private sealed class Session(FakeBackend owner, string id) : IRegistryValueSession
        {
            public bool CommitAttempted { get; private set; }
            public RegistryValueSnapshot Read() => owner.Values.GetValueOrDefault(id)!;
            /// <summary>
            /// validateRequest runs first. If it throws, the value stays and CommitAttempted stays
            /// false.
            /// </summary>
            public void Remove(RegistryCandidate expected, IReadOnlyList<string> exclusions, CancellationToken token, Action validateRequest)
            { validateRequest(); CommitAttempted = true; owner.Values.Remove(id); }
            public void Restore(RegistryValueSnapshot expected, CancellationToken token, Action validateRequest)
            { validateRequest(); CommitAttempted = true; owner.Values[id] = expected; }
            public void Dispose() { }
        }
    }
}
