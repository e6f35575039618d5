/*
 * Covers startup management of Run registry values: disabling deletes a value after a backup,
 * restoring writes it back, and the startup policy decides which values may be offered. The fake
 * backend keeps values in memory keyed by address id, and its session runs hooks around the commit
 * so tests can cancel before it or fail after it. Backups go through the real repository into the
 * test folder, so corrupt and foreign records can be planted beside them.
 */
using System.Text;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.StartupManagement;
using SystemDoctor.Windows.StartupManagement;

namespace SystemDoctor.Tests;

public sealed class StartupTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("sd-startup-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // As the Startup page builds it: the current user's Run values, backups in StartupBackupStorage under the job's folder.
    private StartupManagementService Service(FakeBackend backend) =>
        new(backend, new RegistryBackupRepository(new StartupBackupStorage(folder, false), false, false));

    [Fact]
    public async Task DisableRemovesTheRunValueAfterABackupAndRestoreWritesItBack()
    {
        var backend = new FakeBackend();
        var value = backend.Add(Run("Tool", "\"C:\\Apps\\tool.exe\" /min"));
        var service = Service(backend);

        var scan = await service.ScanAsync();
        // DisableAsync takes the scan together with the chosen entries and returns one outcome per
        // entry.
        var outcome = Assert.Single(await service.DisableAsync(scan, scan.Items));

        Assert.Equal(RegistryActionState.Removed, outcome.State);
        Assert.Empty(backend.Values);
        var record = Assert.Single(service.ReadBackups().Entries);
        Assert.Equal((RegistryBackupState.Removed, outcome.BackupId), (record.State, (Guid?)record.Id));
        Assert.Equal(RegistryActionState.Restored, (await service.RestoreAsync(record.Id)).State);
        // The written-back value has the same fingerprint as the original.
        Assert.Equal(value.Fingerprint, backend.Values.Single().Value.Fingerprint);
        Assert.Equal(RegistryBackupState.Restored, service.ReadBackups().Entries.Single().State);
    }

    [Fact]
    public void StartupPolicyTakesOnlyRunValuesOfLocalPrograms()
    {
        Assert.True(StartupPolicy.IsSupported(Run("Tool", @"C:\Apps\tool.exe -quiet")));
        // A RunOnce key is refused; only the Run key itself is supported.
        Assert.False(StartupPolicy.IsSupported(Run("Tool", @"C:\Apps\tool.exe") with { Address = Run("Tool", "").Address with { KeyPath = RegistryPolicy.RunKey + "Once" } }));
        // A command that starts cmd.exe, a bare file name, an unclosed quote and an empty value
        // name are all refused.
        Assert.False(StartupPolicy.IsSupported(Run("Tool", @"cmd.exe /c C:\Apps\tool.exe")));
        Assert.False(StartupPolicy.IsSupported(Run("Tool", @"tool.exe")));
        Assert.False(StartupPolicy.IsSupported(Run("Tool", "\"C:\\Apps\\tool.exe")));
        Assert.False(StartupPolicy.IsSupported(Run("", @"C:\Apps\tool.exe")));
        var machine = Run("Tool", @"C:\Apps\tool.exe") with { Address = Run("Tool", "").Address with { Hive = RegistryHiveScope.LocalMachine } };
        Assert.False(StartupPolicy.IsSupported(machine));
        // A machine-wide Run value is refused unless the second argument allows it.
        Assert.True(StartupPolicy.IsSupported(machine, true));
    }

    [Fact]
    public async Task ChangedUnofferedAndCancelledEntriesAreNotChanged()
    {
        var backend = new FakeBackend();
        backend.Add(Run("Tool", @"C:\Apps\tool.exe"));
        var service = Service(backend);
        var scan = await service.ScanAsync();

        // Adding under the same name replaces the value, so the live data no longer matches the
        // scanned snapshot and the disable fails without a backup.
        backend.Add(Run("Tool", @"C:\Apps\other.exe"));
        var changed = Assert.Single(await service.DisableAsync(scan, scan.Items));
        Assert.Equal((RegistryActionState.Failed, null), (changed.State, changed.BackupId));
        // An entry not present in the scan is refused even though it is marked as supported.
        var unoffered = Assert.Single(await service.DisableAsync(scan, [new StartupEntry(Run("Other", @"C:\Apps\other.exe"), true, null)]));
        Assert.Equal(RegistryActionState.Failed, unoffered.State);

        scan = await service.ScanAsync();
        using var cancel = new CancellationTokenSource();
        // Cancelling inside the session, before its token check, stops the change before commit,
        // giving NotPerformed and leaving the value in place.
        backend.BeforeCommit = cancel.Cancel;
        var before = Assert.Single(await service.DisableAsync(scan, scan.Items, cancel.Token));
        Assert.Equal(RegistryActionState.NotPerformed, before.State);
        Assert.Single(backend.Values);

        backend.BeforeCommit = null;
        // Throwing after the value has been removed leaves the change half done, which is reported
        // as RecoveryRequired.
        backend.AfterCommit = () => throw new OperationCanceledException();
        var after = Assert.Single(await service.DisableAsync(scan, scan.Items));
        Assert.Equal(RegistryActionState.RecoveryRequired, after.State);
        var states = service.ReadBackups().Entries.Select(r => r.State).Order().ToArray();
        // The changed and unoffered attempts made no backups, so only the two later attempts left
        // records.
        Assert.Equal([RegistryBackupState.NotPerformed, RegistryBackupState.RecoveryRequired], states);
    }

    [Fact]
    public async Task CorruptAndForeignBackupsAreWarningsAndNotRestored()
    {
        var backend = new FakeBackend();
        var service = Service(backend);
        var corrupt = Guid.NewGuid();
        // The file has the backup extension but unreadable content.
        File.WriteAllText(Path.Combine(folder, corrupt + RegistryBackupRecord.FileExtension), "{ not json");
        // This record is written for another profile id, so the service must not list or restore
        // it.
        var foreign = new RegistryBackupRepository(new StartupBackupStorage(folder, false)).Create("other", Run("Tool", @"C:\Apps\tool.exe"));

        var read = service.ReadBackups();
        Assert.Empty(read.Entries);
        Assert.Equal(2, read.Warnings.Count);
        // A corrupt backup makes RestoreAsync throw, while a foreign one gives a Failed outcome.
        await Assert.ThrowsAsync<IOException>(() => service.RestoreAsync(corrupt));
        Assert.Equal(RegistryActionState.Failed, (await service.RestoreAsync(foreign.Id)).State);
        Assert.Empty(backend.Values);
    }

    /// <summary>
    /// Builds a current-user 64-bit Run value whose data is the command in UTF-16 with a
    /// terminating NUL.
    /// </summary>
    private static RegistryValueSnapshot Run(string name, string command) =>
        new(new RegistryAddress(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, RegistryPolicy.RunKey, name),
            @"\REGISTRY\USER\S-1\" + RegistryPolicy.RunKey, RegistryValueKind.String, Encoding.Unicode.GetBytes(command + "\0"));

    /// <summary>Stands in for the Windows Run-key backend: values in memory, hooks around the commit.</summary>
    private sealed class FakeBackend : IStartupBackend
    {
        public Dictionary<string, RegistryValueSnapshot> Values { get; } = [];
        public Action? BeforeCommit { get; set; }
        public Action? AfterCommit { get; set; }
        public string ProfileId => "profile";
        public bool CanMutate => true;
        /// <summary>
        /// Values are keyed by address id, so adding the same name again replaces the earlier
        /// value.
        /// </summary>
        public RegistryValueSnapshot Add(RegistryValueSnapshot value) => Values[value.Address.Id] = value;
        public Task<IReadOnlyList<StartupEntry>> ScanAsync(CancellationToken token) =>
            Task.FromResult<IReadOnlyList<StartupEntry>>(Values.Values.Select(v => new StartupEntry(v, StartupPolicy.IsSupported(v), null)).ToArray());
        public bool Validate(RegistryValueSnapshot value) => true;
        public IStartupSession Open(RegistryAddress address) => new Session(this, address.Id);

        private sealed class Session(FakeBackend owner, string id) : IStartupSession
        {
            public bool CommitAttempted { get; private set; }
            /// <summary>
            /// Returns null when the value is absent.
            /// </summary>
            public RegistryValueSnapshot Read() => owner.Values.GetValueOrDefault(id)!;
            /// <summary>
            /// The order of steps matters to the tests: the before hook, the cancellation check,
            /// then validation, then the commit and the after hook. A restore writes the expected
            /// value back, and a disable removes it.
            /// </summary>
            public void Change(RegistryValueSnapshot expected, bool restore, CancellationToken token, Action validate)
            {
                owner.BeforeCommit?.Invoke();
                token.ThrowIfCancellationRequested();
                validate();
                CommitAttempted = true;
                if (restore) owner.Values[id] = expected;
                else owner.Values.Remove(id);
                owner.AfterCommit?.Invoke();
            }
            public void Dispose() { }
        }
    }
}
