/*
 * Tests uninstaller maintenance over the in-memory TreeBackend and a temporary receipt folder, and
 * checks the UninstallerPolicy rules on their own. Each entry is built as one HKLM Uninstall
 * subkey with string values. Target reads an entry's executable, so an entry under C:\Gone\ counts
 * as missing. The tests run through scan, plan, remove, receipt and restore, refuse to remove an
 * entry changed after scanning, and pin which trees and targets the policy accepts.
 */
using System.Text;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;

namespace SystemDoctor.Tests;

public sealed class UninstallerTests : IDisposable
{
    /// <summary>
    /// Shared security snapshot given to every node built here.
    /// </summary>
    private static readonly RegistrySecuritySnapshot Descriptor = new([1], "O:BAD:(A;;KA;;;BA)", true);
    private readonly string folder = Directory.CreateTempSubdirectory("sd-un-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // As UninstallerRuntime builds it, over a plain folder for ContextMenuStorage.
    [Fact]
    public async Task ScanRemoveAndRestoreAnEntryWhoseProgramIsGone()
    {
        var (gone, kept) = (Entry("Old", "\"C:\\Gone\\u.exe\" /x"), Entry("Kept", @"C:\Apps\u.exe"));
        // The restore check runs UninstallerPolicy.Validate on each tree passed to
        // ValidateRestore.
        var backend = new TreeBackend(Target, t => UninstallerPolicy.Validate(t), gone, kept);
        var service = new UninstallerMaintenance(backend, new RegistryBackupStorage(folder));
        var scan = await service.ScanAsync([]);
        // Every scanned item is planned, but only the tree under C:\Gone\ is removable.
        var removed = await service.RemoveAsync(RegistryPolicy.Plan(scan, scan.Items.Select(i => i.UnitId), DateTime.UtcNow), []);

        Assert.True(removed.RemovedCount == 1 && Assert.Single(backend.Registry.Keys) == kept.Root.Id);
        var record = Assert.Single((await service.ReadBackupsAsync()).Entries);
        Assert.Equal(RegistryBackupState.Removed, record.State);

        Assert.Equal(1, (await service.RestoreAsync(new(Guid.NewGuid(), DateTime.UtcNow, [RegistryRestoreRequest.FromBackup(record)]))).RestoredCount);
        // The restored tree matches the scanned one by fingerprint, and the restore check ran
        // once.
        Assert.True(backend.Registry[gone.Root.Id].Fingerprint == gone.Fingerprint && backend.RestoreChecks == 1);
    }

    [Fact]
    public async Task AnEntryChangedSinceTheScanIsNotRemoved()
    {
        var gone = Entry("Old", @"C:\Gone\u.exe");
        var backend = new TreeBackend(Target, t => UninstallerPolicy.Validate(t), gone);
        var service = new UninstallerMaintenance(backend, new RegistryBackupStorage(folder));
        var plan = RegistryPolicy.Plan(await service.ScanAsync([]), [gone.Id], DateTime.UtcNow);

        // The name is the same, so the root id is too, but the command differs, so the session
        // reads a tree that no longer matches the planned one.
        backend.Registry[gone.Root.Id] = Entry("Old", @"C:\Gone\v.exe");
        Assert.Equal(RegistryActionState.Failed, Assert.Single((await service.RemoveAsync(plan, [])).Outcomes).State);
        // A failed removal leaves no receipt.
        Assert.Empty((await service.ReadBackupsAsync()).Entries);
    }

    [Fact]
    public void PolicyKeepsToOneMachineEntryAndItsTargets()
    {
        var entry = Entry("App", "\"C:\\Apps\\App\\u.exe\" /x", "C:\\Apps\\App\\");
        UninstallerPolicy.Validate(entry);
        // Quotes and arguments are stripped from the command, and the trailing separator is
        // dropped from InstallLocation.
        Assert.Equal(new UninstallerTargets(@"C:\Apps\App\u.exe", @"C:\Apps\App"), UninstallerPolicy.Targets(entry));
        // Without a folder, the program's; a program in Windows' own folders is protected.
        var windows = UninstallerPolicy.Targets(Entry("W", @"C:\Windows\remove.exe"));
        Assert.True(windows.Directory == @"C:\Windows" && ComComponentsPolicy.ProtectedTarget(windows.Executable, @"C:\Windows", "", ""));
        // Only a direct child of HKLM Uninstall; malformed: a subkey, a value of another key, no uninstall command.
        Assert.False(UninstallerPolicy.TryScope(entry.Root with { Hive = RegistryHiveScope.CurrentUser }, out _, out _) || UninstallerPolicy.TryScope(At(UninstallerPolicy.Key + @"\App\Sub"), out _, out _));
        // An extra child key under the entry is refused.
        Assert.Throws<IOException>(() => UninstallerPolicy.Validate(entry with { Nodes = [entry.Nodes[0], Node(At(entry.Root.KeyPath + @"\Sub"), "Sub")] }));
        // A value whose address is the Uninstall key itself, rather than the entry, is refused.
        Assert.Throws<IOException>(() => UninstallerPolicy.Validate(entry with { Nodes = [entry.Nodes[0] with { Values = [.. entry.Nodes[0].Values, Value(At(UninstallerPolicy.Key), "X", "y")] }] }));
        // A node holding only DisplayName has no UninstallString, so Targets throws.
        Assert.Throws<IOException>(() => UninstallerPolicy.Targets(entry with { Nodes = [Node(entry.Root, "", ("DisplayName", "App"))] }));
    }

    private static RegistryAddress At(string key) => new(RegistryHiveScope.LocalMachine, RegistryBitness.Registry64, key, "");

    /// <summary>
    /// Stores the string data as UTF-16 with a trailing null character.
    /// </summary>
    private static RegistryValueSnapshot Value(RegistryAddress key, string name, string data) => new(key with { ValueName = name }, @"\REGISTRY\MACHINE\" + key.KeyPath, RegistryValueKind.String, Encoding.Unicode.GetBytes(data + "\0"));

    private static RegistryTreeNode Node(RegistryAddress key, string relative, params (string Name, string Data)[] values) => new(relative, @"\REGISTRY\MACHINE\" + key.KeyPath, "", Descriptor, values.Select(v => Value(key, v.Name, v.Data)).ToArray());

    /// <summary>
    /// Builds a root under the Uninstall key named after the entry, with the Uninstall key as
    /// parent and one node holding DisplayName, UninstallString and, when given, InstallLocation.
    /// </summary>
    private static RegistryTreeSnapshot Entry(string name, string uninstall, string? location = null)
    {
        var root = At(UninstallerPolicy.Key + "\\" + name);
        return new(root, UninstallerPolicy.RuleId, Node(At(UninstallerPolicy.Key), ""), [Node(root, "", [("DisplayName", name), ("UninstallString", uninstall), .. location is null ? [] : new[] { ("InstallLocation", location) }])]);
    }

    // A program under C:\Gone is missing.
    private static string Target(RegistryTreeSnapshot t)
    {
        // Validating first means a malformed tree throws during inspection instead of yielding a
        // target.
        UninstallerPolicy.Validate(t);
        return UninstallerPolicy.Targets(t).Executable;
    }
}
