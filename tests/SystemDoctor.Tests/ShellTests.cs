/*
 * Checks the shell-level pieces: settings persistence with fallback to defaults, launch-argument
 * parsing for the appearance and the single admin window, and the inventory collector that feeds
 * the overview lists. The collector test wires read-only fakes for services, shortcuts, startup
 * and registry; the fakes throw on any mutating or unrelated call, so the collector passes only by
 * using scan results. Warnings from each backend flow through into the matching list.
 */
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Inventory;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Services;
using SystemDoctor.Core.Shortcuts;
using SystemDoctor.Core.StartupManagement;
using SystemDoctor.Core.Storage;
using SystemDoctor.Windows;
using SystemDoctor.Windows.Inventory;
using SystemDoctor.Windows.Shortcuts;

namespace SystemDoctor.Tests;

public class ShellTests
{
    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        // The settings file sits in a folder that does not yet exist, so Write must create it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        try
        {
            new AppSettings("Ocean", ["/data/keep", "/data/also keep"]).Write(path);
            var read = AppSettings.Read(path);
            Assert.Equal("Ocean", read.Appearance);
            Assert.Equal(["/data/keep", "/data/also keep"], read.Exclusions);
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void MissingOrCorruptSettingsReadAsTheDefaults()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Equal("System", AppSettings.Read(Path.Combine(folder, "missing.json")).Appearance);
            // Covers broken JSON, a JSON null, an unknown appearance name and a null appearance;
            // each one yields the "System" appearance and no exclusions.
            foreach (var text in new[] { "{ not json", "null", "{\"Appearance\":\"Neon\"}", "{\"Appearance\":null}" })
            {
                File.WriteAllText(Path.Combine(folder, "settings.json"), text);
                var read = AppSettings.Read(Path.Combine(folder, "settings.json"));
                Assert.Equal("System", read.Appearance);
                Assert.Null(read.Exclusions);
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void LaunchArgumentsNameTheAppearanceAndTheOneAdminWindow()
    {
        // Argument order does not matter; each flag is found by its name and value.
        Assert.Equal(new WindowLaunchContext.Hint("Dark", "services"), WindowLaunchContext.Parse(["--window=services", "--appearance=Dark"]));
        // Appearance is static state, and Arguments includes it, so the round trip parses back
        // "Mint" along with the requested window.
        WindowLaunchContext.Appearance = "Mint";
        Assert.Equal(new WindowLaunchContext.Hint("Mint", "firewall"), WindowLaunchContext.Parse(WindowLaunchContext.Arguments("firewall").Split(' ')));

        Assert.Equal(new WindowLaunchContext.Hint(null, null), WindowLaunchContext.Parse([]));
        // An unknown appearance, an empty window, a flag without a value, a name without dashes
        // and a single-dash flag are all ignored.
        Assert.Equal(new WindowLaunchContext.Hint(null, null), WindowLaunchContext.Parse(["--appearance=Neon", "--window=", "--appearance", "window=services", "-window=x"]));
    }

    [Fact]
    public async Task OverviewListsComeFromTheServiceShortcutStartupAndRegistryBackends()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var link = Path.Combine(folder, "Gone.lnk");
            // A small placeholder file stands in for a shortcut; its target comes from the Link
            // reader, not from these bytes.
            File.WriteAllBytes(link, [0x4C, 0, 0, 0]);
            var shortcuts = new ShortcutMaintenance(new ShortcutBackupStore(Path.Combine(folder, "Backups")), [new ShortcutRoot("Desktop", folder, true)], new Link(Path.Combine(folder, "gone.exe")));
            // Automatic with DelayedAutoStart set is expected to show as "Automatic (delayed)".
            var running = ServiceSnapshot.Unavailable("lfsvc", "Geolocation Service", "") with { StartMode = ServiceStartMode.Automatic, DelayedAutoStart = true, State = ServiceRunState.Running };
            // The Run value has empty data, which the collector reports as "no decoded command".
            var run = new RegistryValueSnapshot(new RegistryAddress(RegistryHiveScope.CurrentUser, RegistryBitness.Registry64, @"Software\Microsoft\Windows\CurrentVersion\Run", "Gone"), "", 1, []);
            // The second service is Unavailable, so its state and startup type must read
            // "Unknown"; the scan warning is passed through.
            var collector = new SystemInventoryCollector(new Scan([running, ServiceSnapshot.Unavailable("Locked", "Locked service", "Access is denied.")], ["Locked: Access is denied."]), shortcuts, new Startup(run),
                new Registry(new RegistryCandidate(run, "gone.exe", RegistryTargetState.MissingLocal, true, "The target is missing.")));

            var services = await collector.ReadServicesAsync(default);
            Assert.Equal([("lfsvc", "Running", "Automatic (delayed)"), ("Locked", "Unknown", "Unknown")], services.Items.Select(s => (s.Name, s.State, s.StartupType)));
            Assert.Equal(["Locked: Access is denied."], services.Warnings);
            // The link reader points at gone.exe, which was never created, so the shortcut is
            // reported with a missing-target reason.
            Assert.Equal(new ShortcutFinding(link, Path.Combine(folder, "gone.exe"), "The target no longer exists on this computer."), Assert.Single((await collector.ReadShortcutsAsync(default)).Items));
            var startup = await collector.ReadStartupAsync(default);
            // The startup backend marks the entry unsupported, and its reason text passes into the
            // overview item.
            Assert.Equal(new Core.Inventory.StartupEntry("Gone", run.Address.DisplayPath, "no decoded command", "Not a supported startup entry."), Assert.Single(startup.Items));
            Assert.Equal(["Run: Access is denied."], startup.Warnings);
            var registry = await collector.ReadRegistryAsync(default);
            // The registry candidate's target state enum is shown by its name, under the "Startup
            // entries" category.
            Assert.Equal(new RegistryFinding("Startup entries", @"Software\Microsoft\Windows\CurrentVersion\Run", "Gone", "gone.exe", "MissingLocal"), Assert.Single(registry.Items));
            Assert.Equal(["Run: Access is denied."], registry.Warnings);
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// A read-only service backend: it cannot mutate, and opening a session throws, so only
    /// ScanAsync can be used.
    /// </summary>
    sealed class Scan(IReadOnlyList<ServiceSnapshot> services, IReadOnlyList<string> warnings) : IServiceBackend
    {
        public bool CanMutate => false;
        public string MachineId => "test";
        public Task<ServiceScan> ScanAsync(CancellationToken token = default) => Task.FromResult(new ServiceScan(DateTime.UtcNow, services, warnings));
        public IServiceSession Open(string name, bool writable) => throw new NotSupportedException();
    }

    /// <summary>
    /// Only ScanAsync answers; every other registry operation throws, so the overview can use
    /// nothing but the scan.
    /// </summary>
    sealed class Registry(RegistryCandidate item) : IRegistryMaintenance
    {
        public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) => Task.FromResult(new RegistryScan(DateTime.UtcNow, [item], ["Run: Access is denied."]));
        public Task<RegistryAccess> ReadAccessAsync(CancellationToken token = default) => throw new NotSupportedException();
        public Task<RegistryBackupRead> ReadBackupsAsync(CancellationToken token = default) => throw new NotSupportedException();
        public Task<RegistryOperationReport> RemoveAsync(RegistryRemovalPlan plan, IReadOnlyList<string> exclusions, CancellationToken token = default) => throw new NotSupportedException();
        public Task<RegistryOperationReport> RestoreAsync(RegistryRestorePlan plan, CancellationToken token = default) => throw new NotSupportedException();
    }

    sealed class Startup(RegistryValueSnapshot run) : IStartupBackend
    {
        public string ProfileId => "test";
        public IReadOnlyList<string> Warnings => ["Run: Access is denied."];
        /// <summary>
        /// Returns the one Run value as an unsupported entry with the given reason.
        /// </summary>
        public Task<IReadOnlyList<Core.StartupManagement.StartupEntry>> ScanAsync(CancellationToken token) => Task.FromResult<IReadOnlyList<Core.StartupManagement.StartupEntry>>([new(run, false, "Not a supported startup entry.")]);
        public bool Validate(RegistryValueSnapshot value) => false;
        public IStartupSession Open(RegistryAddress address) => throw new NotSupportedException();
    }

    sealed class Link(string target) : IShortcutLinkReader
    {
        /// <summary>
        /// Every path resolves to the same target with a fixed stamp.
        /// </summary>
        public (string Target, FileStamp Stamp) Read(string path) => (target, new FileStamp(1, 1, 4, DateTime.UtcNow, DateTime.UtcNow));
    }
}
