/*
 * Exercises the service maintenance flow against an in-memory backend and a real temp folder:
 * scan, build a disable plan, disable with a backup, then prepare and run a restore. Each test
 * gets a fresh folder and backend, and Dispose deletes the folder. The fake session checks the
 * expected snapshot against the live one before each change and counts changes, so tests can see
 * both refused mutations and calls that never happened. Backups reach disk through the folder
 * storage, so later reads and a second repository see the same records.
 */
using SystemDoctor.Core.Services;

namespace SystemDoctor.Tests;

public sealed class ServicesTests : IDisposable
{
    /// <summary>
    /// A unique temp folder per test instance holds the JSON backup files, so tests never see each
    /// other's backups.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("services-").FullName;
    private readonly FakeBackend backend = new();
    private readonly ServiceMaintenanceService service;

    /// <summary>
    /// The backend and the backup repository are shared by the service under test, letting
    /// assertions inspect both the fake service table and the stored backups afterwards.
    /// </summary>
    public ServicesTests() => service = new ServiceMaintenanceService(backend, new ServiceBackupRepository(new FolderStorage(folder)));

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Builds a snapshot whose only varying parts are the name, start mode and run state, so tests
    /// can compare services by those fields alone.
    /// </summary>
    private static ServiceSnapshot Snapshot(string name, ServiceStartMode mode, ServiceRunState state) => new(name, name + " display",
        @"C:\Windows\System32\svchost.exe -k " + name, "LocalSystem", 32, 1, mode, false, state, true, [], [], [], "", 0, true, "");

    [Fact]
    public async Task DisablesAReviewedOptionalServiceAfterABackupAndRestoresIt()
    {
        backend.Services["DiagTrack"] = Snapshot("DiagTrack", ServiceStartMode.Automatic, ServiceRunState.Running);
        // The plan comes from a real scan, so it carries the snapshot the disable later checks
        // against the backend.
        var plan = ServicePlans.CreateDisable(await service.ScanAsync(), ["DiagTrack"], DateTime.UtcNow);

        var disabled = await service.DisableAsync(plan);

        var outcome = Assert.Single(disabled.Outcomes);
        Assert.Equal(ServiceActionState.Disabled, outcome.State);
        Assert.Equal((ServiceStartMode.Disabled, ServiceRunState.Stopped), (backend.Services["DiagTrack"].StartMode, backend.Services["DiagTrack"].State));
        var backup = Assert.Single((await service.ReadBackupsAsync()).Entries);
        // The backup keeps the pre-change start mode (Automatic), and its id matches the one
        // reported in the disable outcome.
        Assert.Equal((outcome.BackupId, ServiceBackupState.Disabled, ServiceStartMode.Automatic), ((Guid?)backup.Id, backup.State, backup.Original.StartMode));

        // Restore goes through PrepareRestoreAsync rather than a hand-built plan, and it brings
        // back both the start mode and the running state.
        var restored = await service.RestoreAsync(await service.PrepareRestoreAsync([backup.Id]));

        Assert.Equal(ServiceActionState.Restored, Assert.Single(restored.Outcomes).State);
        Assert.Equal((ServiceStartMode.Automatic, ServiceRunState.Running), (backend.Services["DiagTrack"].StartMode, backend.Services["DiagTrack"].State));
        Assert.Equal(ServiceBackupState.Restored, Assert.Single((await service.ReadBackupsAsync()).Entries).State);
    }

    [Fact]
    public async Task RefusesUnreviewedChangedAndStaleDisables()
    {
        backend.Services["Spooler"] = Snapshot("Spooler", ServiceStartMode.Automatic, ServiceRunState.Running);
        backend.Services["MapsBroker"] = Snapshot("MapsBroker", ServiceStartMode.Manual, ServiceRunState.Running);
        var scan = await service.ScanAsync();

        // The planner drops Spooler even though it was requested, so only MapsBroker is offered
        // for disabling.
        Assert.Equal(new[] { "MapsBroker" }, ServicePlans.CreateDisable(scan, ["Spooler", "MapsBroker"], DateTime.UtcNow).Services.Select(s => s.Name));
        // A plan built directly, without the planner, still fails at DisableAsync for a service
        // the planner would not offer.
        var forged = new ServiceDisablePlan(Guid.NewGuid(), DateTime.UtcNow, [backend.Services["Spooler"]]);
        Assert.Equal(ServiceActionState.Failed, Assert.Single((await service.DisableAsync(forged)).Outcomes).State);

        var plan = ServicePlans.CreateDisable(scan, ["MapsBroker"], DateTime.UtcNow);
        // Stopping MapsBroker after the scan makes the live snapshot differ from the planned one,
        // so the disable fails before any backup is written.
        backend.Services["MapsBroker"] = backend.Services["MapsBroker"] with { State = ServiceRunState.Stopped };
        var changed = Assert.Single((await service.DisableAsync(plan)).Outcomes);
        Assert.Equal((ServiceActionState.Failed, (Guid?)null), (changed.State, changed.BackupId));

        // A plan created an hour ago is rejected outright with an exception rather than a
        // per-service outcome.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DisableAsync(plan with { CreatedUtc = DateTime.UtcNow.AddHours(-1) }));
        Assert.Equal(ServiceStartMode.Automatic, backend.Services["Spooler"].StartMode);
        Assert.Equal(ServiceStartMode.Manual, backend.Services["MapsBroker"].StartMode);
        // None of the refused attempts left a backup behind.
        Assert.Empty((await service.ReadBackupsAsync()).Entries);
    }

    [Fact]
    public async Task ReportsACorruptBackupAndAnUnchangedOriginalAsAlreadyMatching()
    {
        backend.Services["lfsvc"] = Snapshot("lfsvc", ServiceStartMode.Manual, ServiceRunState.Stopped);
        // A second repository on the same folder writes the record, showing the service reads
        // backups from storage rather than from memory.
        var record = new ServiceBackupRepository(new FolderStorage(folder)).Create(backend.MachineId, backend.Services["lfsvc"]);
        // The file has a Guid name, so the storage lists it, but its content cannot be parsed and
        // must surface as a warning.
        File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + ".json"), "{ not a backup");

        var read = await service.ReadBackupsAsync();
        Assert.Equal(record.Id, Assert.Single(read.Entries).Id);
        Assert.Single(read.Warnings);

        // The backup's original (Manual, Stopped) equals the current state, so the restore is
        // skipped and the change counter stays at zero.
        var outcome = Assert.Single((await service.RestoreAsync(await service.PrepareRestoreAsync([record.Id]))).Outcomes);
        Assert.Equal(ServiceActionState.Skipped, outcome.State);
        Assert.StartsWith("Already matching", outcome.Message);
        Assert.Equal(0, backend.Changes);
    }

    private sealed class FakeBackend : IServiceBackend
    {
        /// <summary>
        /// Lookups ignore case, as service names do.
        /// </summary>
        public Dictionary<string, ServiceSnapshot> Services { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int Changes { get; set; }
        public bool CanMutate => true;
        public string MachineId => "test-machine";
        public Task<ServiceScan> ScanAsync(CancellationToken token = default) => Task.FromResult(new ServiceScan(DateTime.UtcNow, Services.Values.ToArray(), []));
        /// <summary>
        /// Opening a name that is not in the table throws, the way the service manager reports a
        /// service that is not installed.
        /// </summary>
        public IServiceSession Open(string name, bool writable) => Services.ContainsKey(name) ? new Session(this, name) : throw new InvalidOperationException("Not installed.");

        private sealed class Session(FakeBackend owner, string name) : IServiceSession
        {
            public ServiceSnapshot Read() => owner.Services[name];
            public void SetStartup(ServiceSnapshot expected, ServiceStartMode mode, bool delayed, CancellationToken token) => Change(expected, s => s with { StartMode = mode, DelayedAutoStart = delayed });
            public void Stop(ServiceSnapshot expected, CancellationToken token) => Change(expected, s => s with { State = ServiceRunState.Stopped });
            public void Start(ServiceSnapshot expected, CancellationToken token) => Change(expected, s => s with { State = ServiceRunState.Running });
            public void Dispose() { }
            /// <summary>
            /// Every mutation first runs the same safety check used in production against a fresh
            /// read, so a stale expected snapshot throws before anything changes.
            /// </summary>
            private void Change(ServiceSnapshot expected, Func<ServiceSnapshot, ServiceSnapshot> change)
            {
                ServiceSafetyPolicy.RequireUnchanged(expected, Read());
                owner.Services[name] = change(Read());
                owner.Changes++;
            }
        }
    }

    private sealed class FolderStorage(string folder) : IServiceBackupStorage
    {
        public void Write(Guid id, byte[] bytes, bool replace)
        {
            var path = Path.Combine(folder, id + ".json");
            // With replace false, an existing backup file is never overwritten.
            if (!replace && File.Exists(path)) throw new IOException("Backup exists.");
            File.WriteAllBytes(path, bytes);
        }
        public byte[] Read(Guid id) => File.ReadAllBytes(Path.Combine(folder, id + ".json"));
        /// <summary>
        /// Every .json file name is parsed as a Guid, so files in this folder must be named by id.
        /// </summary>
        public ServiceStorageListing List(CancellationToken token) =>
            new(Directory.EnumerateFiles(folder, "*.json").Select(f => Guid.Parse(Path.GetFileNameWithoutExtension(f))).ToArray(), false, []);
    }
}
