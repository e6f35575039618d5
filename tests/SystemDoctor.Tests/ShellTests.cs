using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Inventory;
using SystemDoctor.Core.Services;
using SystemDoctor.Core.Shortcuts;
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
        Assert.Equal(new WindowLaunchContext.Hint("Dark", "services"), WindowLaunchContext.Parse(["--window=services", "--appearance=Dark"]));
        WindowLaunchContext.Appearance = "Mint";
        Assert.Equal(new WindowLaunchContext.Hint("Mint", "firewall"), WindowLaunchContext.Parse(WindowLaunchContext.Arguments("firewall").Split(' ')));

        Assert.Equal(new WindowLaunchContext.Hint(null, null), WindowLaunchContext.Parse([]));
        Assert.Equal(new WindowLaunchContext.Hint(null, null), WindowLaunchContext.Parse(["--appearance=Neon", "--window=", "--appearance", "window=services", "-window=x"]));
    }

    [Fact]
    public async Task OverviewListsComeFromTheServiceAndShortcutBackends()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var link = Path.Combine(folder, "Gone.lnk");
            File.WriteAllBytes(link, [0x4C, 0, 0, 0]);
            var shortcuts = new ShortcutMaintenance(new ShortcutBackupStore(Path.Combine(folder, "Backups")), [new ShortcutRoot("Desktop", folder, true)], new Link(Path.Combine(folder, "gone.exe")));
            var running = ServiceSnapshot.Unavailable("lfsvc", "Geolocation Service", "") with { StartMode = ServiceStartMode.Automatic, DelayedAutoStart = true, State = ServiceRunState.Running };
            var collector = new SystemInventoryCollector(new Scan([running, ServiceSnapshot.Unavailable("Locked", "Locked service", "Access is denied.")], ["Locked: Access is denied."]), shortcuts);

            var services = await collector.ReadServicesAsync(default);
            Assert.Equal([("lfsvc", "Running", "Automatic (delayed)"), ("Locked", "Unknown", "Unknown")], services.Items.Select(s => (s.Name, s.State, s.StartupType)));
            Assert.Equal(["Locked: Access is denied."], services.Warnings);
            Assert.Equal(new ShortcutFinding(link, Path.Combine(folder, "gone.exe"), "The target no longer exists on this computer."), Assert.Single((await collector.ReadShortcutsAsync(default)).Items));
            Assert.Empty((await collector.ReadStartupAsync(default)).Items);
            Assert.Empty((await collector.ReadRegistryAsync(default)).Items);
        }
        finally { Directory.Delete(folder, true); }
    }

    sealed class Scan(IReadOnlyList<ServiceSnapshot> services, IReadOnlyList<string> warnings) : IServiceBackend
    {
        public bool CanMutate => false;
        public string MachineId => "test";
        public Task<ServiceScan> ScanAsync(CancellationToken token = default) => Task.FromResult(new ServiceScan(DateTime.UtcNow, services, warnings));
        public IServiceSession Open(string name, bool writable) => throw new NotSupportedException();
    }

    sealed class Link(string target) : IShortcutLinkReader
    {
        public (string Target, FileStamp Stamp) Read(string path) => (target, new FileStamp(1, 1, 4, DateTime.UtcNow, DateTime.UtcNow));
    }
}
