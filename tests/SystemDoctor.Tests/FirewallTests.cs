/*
 * Runs FirewallManager end to end against an in-memory rule backend and a folder-backed store. The
 * store serves both as registry backup storage and as firewall journal storage. Rules are JSON
 * snapshots in the shape the native backend captures, and the tests edit backend.Rules directly to
 * simulate a removed or changed rule. The main path is ScanAsync, then PlanBackup with
 * BackupAsync, then ReadBackups, ObserveAsync, and PlanRestore with RestoreAsync. Plans must come
 * from the latest scan and must not be stale. Other tests cover FirewallJson and
 * FirewallSettingsPolicy parsing, and backup listing with damaged and foreign records.
 */
using System.Reflection;
using System.Text.Json;
using SystemDoctor.Core.FirewallMaintenance;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Tests;

public sealed class FirewallTests : IDisposable
{
    /// <summary>
    /// A unique temp folder per test instance, which Dispose removes recursively.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("sd-firewall-").FullName;
    readonly Backend backend = new();
    readonly Storage storage;
    readonly FirewallRepository repository;
    readonly FirewallManager manager;

    public FirewallTests()
    {
        storage = new Storage(temp);
        repository = new FirewallRepository(storage);
        manager = new FirewallManager(backend, repository, () => [], () => true);
    }

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Reads a private const string from FirewallSettingsPolicy by reflection, so the builder uses
    /// the property list the policy checks rather than its own copy. If the field is missing, the
    /// null-forgiving operators let this fail with a NullReferenceException.
    /// </summary>
    static string Schema(string name) => (string)typeof(FirewallSettingsPolicy).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;

    // A rule snapshot shaped as FirewallNativeBackend captures it: each CIM property as [type, value].
    static string Snapshot(string id, string protocol = "TCP", string[]? local = null, string[]? remote = null, string path = @"C:\Apps\tool.exe", int profiles = 2)
    {
        // The schema is a space-separated list of name:type pairs. Each pair becomes name ->
        // [type, value], where the value comes from the supplied dictionary or is null when it is
        // absent.
        Dictionary<string, object?[]> Properties(string schema, Dictionary<string, object?> values) =>
            schema.Split(' ').Select(x => x.Split(':')).ToDictionary(x => x[0], x => new[] { x[1], values.GetValueOrDefault(x[0]) });
        var rule = Properties(Schema("RuleSchema"), new() { ["InstanceID"] = id, ["DisplayName"] = "Tool " + id, ["Description"] = "Test rule", ["Enabled"] = 2, ["Action"] = 2, ["Direction"] = 2, ["Profiles"] = profiles, ["PolicyStoreSourceType"] = 1 });
        object Filter(string cls, params (string Name, object? Value)[] extra)
        {
            var p = Properties(Schema("Common"), new() { ["InstanceID"] = id });
            // Extra filter properties overwrite the schema entry and are always tagged "String",
            // even when the value is a string array.
            foreach (var (name, value) in extra) p[name] = ["String", value];
            return new Dictionary<string, object> { ["Class"] = cls, ["Properties"] = p };
        }
        var filters = new[]
        {
            Filter("MSFT_NetAddressFilter", ("LocalAddress", new[] { "Any" }), ("RemoteAddress", new[] { "Any" })),
            Filter("MSFT_NetApplicationFilter", ("AppPath", path)),
            Filter("MSFT_NetInterfaceFilter"), Filter("MSFT_NetInterfaceTypeFilter"),
            Filter("MSFT_NetProtocolPortFilter", ("Protocol", protocol), ("LocalPort", local ?? ["8080"]), ("RemotePort", remote ?? ["443"])),
            Filter("MSFT_NetServiceFilter"),
        };
        // The top-level object pairs the filter list with the rule itself, each as a class name
        // plus its properties.
        return JsonSerializer.Serialize(new Dictionary<string, object> { ["Filters"] = filters, ["Rule"] = new Dictionary<string, object> { ["Class"] = "MSFT_NetFirewallRule", ["Properties"] = rule } });
    }

    /// <summary>
    /// An in-memory backend that always grants access and accepts any target. Scan returns every
    /// stored snapshot, and Read returns null for an unknown id.
    /// </summary>
    sealed class Backend : IFirewallBackend
    {
        public readonly Dictionary<string, string> Rules = new();
        public string OperatorId { get; set; } = "S-1-5-21-1";
        public string MachineId => "PC/1";
        public string ProviderId => "NetFirewall/test";
        public FirewallAccess Access() => new(true, true, "Administrator rights verified.");
        public IReadOnlyList<string> Scan(CancellationToken token) => Rules.Values.ToArray();
        public string? Read(string id) => Rules.GetValueOrDefault(id);
        public void ValidateTarget(ValidatedFirewallSettings settings, IReadOnlyList<string> exclusions) { }
        /// <summary>
        /// Create rebuilds the snapshot from validated settings. A restored rule therefore reads
        /// back in the same shape as the one first scanned, and ObserveAsync can report it as
        /// Present.
        /// </summary>
        public void Create(ValidatedFirewallSettings s) => Rules[s.Id] = Snapshot(s.Id, s.Protocol, [.. s.LocalPorts], [.. s.RemotePorts], s.ApplicationPath, s.Profiles);
    }

    sealed class Storage(string directory) : IRegistryBackupStorage, IFirewallJournalStorage
    {
        /// <summary>
        /// Each record lives at {id}.json in the shared folder.
        /// </summary>
        public string PathFor(Guid id) => Path.Combine(directory, id + ".json");
        /// <summary>
        /// Without replace, an existing record is refused with IOException. With replace, it is
        /// overwritten.
        /// </summary>
        public void Write(Guid id, byte[] data, bool replace) { if (!replace && File.Exists(PathFor(id))) throw new IOException("exists"); File.WriteAllBytes(PathFor(id), data); }
        public byte[] Read(Guid id) => File.ReadAllBytes(PathFor(id));
        public IRegistryBackupLease AcquireRead(Guid id) => new Lease(Read(id));
        /// <summary>
        /// Every *.json name is parsed as a Guid and the ids are sorted. A file with any other name
        /// would make Guid.Parse throw.
        /// </summary>
        public RegistryBackupListing List(CancellationToken token) =>
            new(Directory.EnumerateFiles(directory, "*.json").Select(f => Guid.Parse(Path.GetFileNameWithoutExtension(f))).Order().ToArray(), false, []);
        /// <summary>
        /// Opening with FileShare.None holds an exclusive lock on {id}.journal until the stream is
        /// disposed. A second open of the same id fails while the lock is held.
        /// </summary>
        public IDisposable AcquireJournal(Guid id) => new FileStream(Path.Combine(directory, id + ".journal"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        sealed class Lease(byte[] content) : IRegistryBackupLease { public byte[] Content => content; public void Dispose() { } }
    }

    /// <summary>
    /// Scans, then plans a backup for only the named rule. Assert.Single requires exactly one
    /// outcome.
    /// </summary>
    async Task<FirewallOutcome> BackUp(string id)
    {
        var candidates = await manager.ScanAsync();
        return Assert.Single(await manager.BackupAsync(manager.PlanBackup(candidates.Where(c => c.RuleId == id))));
    }

    [Fact]
    public async Task Scan_back_up_observe_and_restore_a_removed_rule()
    {
        backend.Rules["SystemDoctor-FH1"] = Snapshot("SystemDoctor-FH1");
        // A UDP rule with remote port Any, which the next assertions expect the scan to mark as
        // unsupported.
        backend.Rules["SystemDoctor-FH2"] = Snapshot("SystemDoctor-FH2", "UDP", remote: ["Any"]);

        var candidates = await manager.ScanAsync();
        Assert.Equal(2, candidates.Count);
        Assert.False(candidates.Single(c => c.RuleId != "SystemDoctor-FH1").Supported);
        var backedUp = await BackUp("SystemDoctor-FH1");
        Assert.Equal("BackedUp", backedUp.State);

        var record = Assert.Single(manager.ReadBackups(0).Records);
        Assert.Equal(backedUp.BackupId, record.Id);
        backend.Rules.Remove("SystemDoctor-FH1");
        // The rule is gone from the backend, so observing the backup reports it as Missing.
        Assert.Equal("Missing", Assert.Single(await manager.ObserveAsync([record.Id])).State);

        var restored = Assert.Single(await manager.RestoreAsync(manager.PlanRestore([record])));
        Assert.Equal("Restored", restored.State);
        Assert.Equal("Present", Assert.Single(await manager.ObserveAsync([record.Id])).State);
        // The history holds only the planned and BackedUp entries; the later restore and
        // observations add nothing to it.
        Assert.Equal(new[] { "planned", "BackedUp" }, repository.Read(record.Id).History!.Select(h => h.State));
    }

    [Fact]
    public void Settings_accept_the_catalog_rule_and_reject_other_protocols_ports_and_malformed_json()
    {
        var settings = FirewallJson.Settings(Snapshot("SystemDoctor-FH1"));
        Assert.Equal(("TCP", "8080", @"C:\Apps\tool.exe"), (settings.Protocol, settings.LocalPorts.Single(), settings.ApplicationPath));

        // Settings refuses the same rule when its protocol is ICMPv4.
        Assert.Throws<IOException>(() => FirewallJson.Settings(Snapshot("SystemDoctor-FH1", "ICMPv4")));
        // A port range is a valid rule but not the single-port catalog item.
        Assert.Equal(new[] { "1000-2000" }, FirewallSettingsPolicy.Validate(FirewallJson.Parse(Snapshot("R", local: ["1000-2000"])), 1).LocalPorts);
        Assert.Throws<IOException>(() => FirewallJson.Settings(Snapshot("R", local: ["1000-2000"])));
        // Each port list is invalid: a single port mixed with a range, a value above 65535, a
        // reversed range, and a non-digit character.
        foreach (var ports in new[] { new[] { "80", "70-90" }, ["70000"], ["90-80"], ["8o"] })
            Assert.Throws<InvalidDataException>(() => FirewallSettingsPolicy.Validate(FirewallJson.Parse(Snapshot("R", local: ports)), 1));
        // The same rule that passes with 1 as the second argument is refused with 2.
        Assert.Throws<InvalidDataException>(() => FirewallSettingsPolicy.Validate(FirewallJson.Parse(Snapshot("R")), 2));
        // Settings accepts the default profile value 2 but refuses 4.
        Assert.Throws<IOException>(() => FirewallJson.Settings(Snapshot("R", profiles: 4)));

        // Duplicate property names are refused, as is truncated JSON on the next line.
        Assert.Throws<InvalidDataException>(() => FirewallJson.Parse("{\"a\":1,\"a\":2}"));
        Assert.Throws<InvalidDataException>(() => FirewallJson.Parse("{\"a\":"));
        // An observed rule whose remote port differs from the settings fails the match.
        Assert.Throws<IOException>(() => FirewallJson.AssertObservedMatches(settings, Snapshot("SystemDoctor-FH1", remote: ["444"])));
    }

    [Fact]
    public async Task Backup_refuses_changed_unscanned_and_stale_plans()
    {
        backend.Rules["SystemDoctor-FH1"] = Snapshot("SystemDoctor-FH1");
        var candidates = await manager.ScanAsync();
        // The rule changes after the scan, so the backup of the scanned candidate fails instead of
        // saving the new state.
        backend.Rules["SystemDoctor-FH1"] = Snapshot("SystemDoctor-FH1", remote: ["444"]);
        Assert.Equal("Failed", Assert.Single(await manager.BackupAsync(manager.PlanBackup(candidates))).State);

        // A candidate built by hand rather than taken from the latest scan is refused with a
        // message naming the scan.
        var unscanned = new FirewallCandidate("SystemDoctor-FH1", "Tool", backend.Rules["SystemDoctor-FH1"], true, "");
        Assert.Contains("latest scan", Assert.Single(await manager.BackupAsync(manager.PlanBackup([unscanned]))).Message);

        // A plan dated an hour back makes BackupAsync throw rather than return an outcome, and no
        // backup record is written.
        var stale = manager.PlanBackup(await manager.ScanAsync()) with { CreatedUtc = DateTime.UtcNow.AddHours(-1) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.BackupAsync(stale));
        Assert.Empty(manager.ReadBackups(0).Records);
    }

    [Fact]
    public async Task Backups_page_and_report_corrupt_tampered_and_foreign_records()
    {
        // Thirty records from one account, plus one foreign record saved after the ids are listed:
        // 31 files in all. Sorting by Guid makes ids[0] and ids[1] arbitrary records.
        for (var i = 0; i < 30; i++) repository.Save("S-1-5-21-1", "PC/1", "NetFirewall/test", Snapshot("SystemDoctor-FH" + i));
        var ids = storage.List(default).Ids;
        File.WriteAllText(storage.PathFor(ids[0]), "{not json");
        // Swaps one word in the stored JSON, leaving it parseable but no longer as saved.
        File.WriteAllText(storage.PathFor(ids[1]), File.ReadAllText(storage.PathFor(ids[1])).Replace("Awaiting", "Changed"));
        var foreign = repository.Save("S-1-5-21-9", "PC/1", "NetFirewall/test", Snapshot("SystemDoctor-FH99"));

        var first = manager.ReadBackups(0);
        var last = manager.ReadBackups(99);
        // Page 99 does not exist, so the read falls back to the last page, 1, of two.
        Assert.Equal((0, 2, 1), (first.Page, first.Pages, last.Page));
        // The two pages together list 29 of the 31 files.
        Assert.Equal(29, first.Records.Count + last.Records.Count);
        var warnings = first.Warnings.Concat(last.Warnings).ToArray();
        Assert.Contains(warnings, w => w.StartsWith(ids[0].ToString()));
        Assert.Contains(warnings, w => w.StartsWith(ids[1].ToString()));
        Assert.Contains(warnings, w => w.StartsWith(foreign.Id + ": backup is from another account"));

        // Restoring the foreign record is refused with a message naming the other account.
        Assert.Contains("another account", Assert.Single(await manager.RestoreAsync(manager.PlanRestore([foreign]))).Message);
    }
}
