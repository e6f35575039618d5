/*
 * Runs RegistryMaintenanceService over an in-memory TreeBackend whose trees are built by Verb and
 * Com, with backups kept in a temp folder. For a shell verb and a COM class alike, a tree whose
 * target is under C:\Gone is scanned, planned, removed, backed up and then restored. Trees changed
 * after planning and backups of the wrong tree kind are refused. ContextMenuPolicy and
 * ComComponentsPolicy are checked directly for scope, shape, CLSID and server-path rules.
 */
using System.Text;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;

namespace SystemDoctor.Tests;

public sealed class ContextMenuTests : IDisposable
{
    private const string Shell = @"Software\Classes\*\shell";
    /// <summary>
    /// One security snapshot, shared by every node built here.
    /// </summary>
    private static readonly RegistrySecuritySnapshot Descriptor = new([1], "O:BAD:(A;;KA;;;BA)", true);
    private readonly string folder = Directory.CreateTempSubdirectory("sd-cm-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // As the runtimes build it; a plain folder for the admin-only ContextMenuStorage.
    [Fact]
    public async Task ScanRemoveAndRestoreAVerbAndAComServerWhoseTargetsAreGone()
    {
        // The same flow runs for a shell verb and for a COM class, each pairing a tree whose
        // target is under C:\Gone with one whose target is kept.
        foreach (var (gone, kept, repository) in new[]
        {
            (Verb("Old", "\"C:\\Gone\\tool.exe\" \"%1\""), Verb("Notepad", "C:\\Apps\\edit.exe %1"), new RegistryBackupRepository(new RegistryBackupStorage(folder), true, false)),
            (Com("C:\\Gone\\ext.dll"), Com("C:\\Apps\\ext.dll"), new(new RegistryBackupStorage(folder + "/com"), RegistryTreeKind.ComComponents)),
        })
        {
            var backend = new TreeBackend(Target, null, gone, kept);
            var service = new RegistryMaintenanceService(backend, repository, null, true);
            var scan = await service.ScanAsync([]);
            // Every scanned item goes into the plan, but only the tree whose target is missing is
            // removed.
            var removed = await service.RemoveAsync(RegistryPolicy.Plan(scan, scan.Items.Select(i => i.UnitId), DateTime.UtcNow), []);

            Assert.Equal(1, removed.RemovedCount);
            Assert.Equal(kept.Root.Id, Assert.Single(backend.Registry.Keys));
            var record = Assert.Single((await service.ReadBackupsAsync()).Entries);
            Assert.Equal(RegistryBackupState.Removed, record.State);

            // Restoring from the backup record brings the removed tree back with its original
            // fingerprint.
            Assert.Equal(1, (await service.RestoreAsync(new(Guid.NewGuid(), DateTime.UtcNow, [RegistryRestoreRequest.FromBackup(record)]))).RestoredCount);
            Assert.Equal(gone.Fingerprint, backend.Registry[gone.Root.Id].Fingerprint);
        }
    }

    [Fact]
    public async Task TreesChangedSinceTheScanOrOfAnotherKindAreRefused()
    {
        var gone = Verb("Old", "C:\\Gone\\tool.exe");
        var backend = new TreeBackend(Target, null, gone);
        var service = new RegistryMaintenanceService(backend, new RegistryBackupRepository(new RegistryBackupStorage(folder), true, false), null, true);
        var plan = RegistryPolicy.Plan(await service.ScanAsync([]), [gone.Id], DateTime.UtcNow);

        // Replacing the tree after planning makes its removal fail, and no backup record is left
        // behind.
        backend.Registry[gone.Root.Id] = Verb("Old", "C:\\Gone\\other.exe");
        Assert.Equal(RegistryActionState.Failed, Assert.Single((await service.RemoveAsync(plan, [])).Outcomes).State);
        Assert.Empty((await service.ReadBackupsAsync()).Entries);

        // A repository for COM components refuses to back up a context-menu item.
        var com = new RegistryBackupRepository(new RegistryBackupStorage(folder), RegistryTreeKind.ComComponents);
        Assert.Throws<IOException>(() => com.Create("p", plan.Items[0]));
    }

    [Fact]
    public void PoliciesKeepToTheirScopeAndShapes()
    {
        var verb = Verb("Old", "C:\\Gone\\tool.exe");
        ContextMenuPolicy.Validate(verb);
        // A verb root is outside the COM rule, and a key two levels below shell is outside the
        // static-verb rule.
        Assert.False(ContextMenuPolicy.TryScope(verb.Root, ContextMenuPolicy.ComRule, out _, out _) || ContextMenuPolicy.TryScope(At(Shell + @"\a\b"), ContextMenuPolicy.StaticRule, out _, out _));
        // The default verb; a verb without its command.
        Assert.Throws<IOException>(() => ContextMenuPolicy.Validate(verb with { Parent = Node(At(Shell), "", "Old") }));
        Assert.Throws<IOException>(() => ContextMenuPolicy.Validate(verb with { Nodes = [verb.Nodes[0]] }));

        var (handlers, clsid) = (@"Software\Classes\*\shellex\ContextMenuHandlers", Guid.NewGuid().ToString("B"));
        RegistryTreeSnapshot Handler(string value) => new(At(handlers + @"\X"), ContextMenuPolicy.ComRule, Node(At(handlers), ""), [Node(At(handlers + @"\X"), "", value)]);
        // The handler's default value must be a braced CLSID; without braces, validation fails.
        Assert.Equal(clsid, ContextMenuPolicy.Clsid(Handler(clsid)));
        Assert.Throws<IOException>(() => ContextMenuPolicy.Validate(Handler(clsid.Trim('{', '}'))));

        var com = Com("C:\\Gone\\ext.dll");
        ComComponentsPolicy.Validate(com);
        // A COM tree whose server subkey is renamed to TypeLib fails validation.
        Assert.Throws<IOException>(() => ComComponentsPolicy.Validate(com with { Nodes = [com.Nodes[0], com.Nodes[1] with { RelativePath = "TypeLib" }] }));
        var local = Node(At(com.Root.KeyPath + @"\LocalServer32"), "LocalServer32", "\"C:\\s.exe\" -Embedding");
        // A LocalServer32 target is parsed from its command line: the quoted path is kept and
        // -Embedding is dropped.
        Assert.Equal("C:\\s.exe", ComComponentsPolicy.Servers(com with { Nodes = [com.Nodes[0], local] })[0].Target);
        // Targets under the given Windows folder are protected, as is a WindowsApps path on
        // another drive; C:\Apps is not.
        Assert.Equal([true, true, false], new[] { "C:\\Windows\\a.dll", "D:\\WindowsApps\\b.dll", "C:\\Apps\\c.dll" }
            .Select(t => ComComponentsPolicy.ProtectedTarget(t, "C:\\Windows", "", "")));
    }

    private static RegistryAddress At(string key) => new(RegistryHiveScope.LocalMachine, RegistryBitness.Registry64, key, "");

    /// <summary>
    /// Each key carries its native \REGISTRY\MACHINE path, and each default string is stored as
    /// null-terminated UTF-16 bytes.
    /// </summary>
    private static RegistryTreeNode Node(RegistryAddress key, string relative, params string[] defaults) => new(relative, @"\REGISTRY\MACHINE\" + key.KeyPath, "", Descriptor,
        defaults.Select(d => new RegistryValueSnapshot(key, @"\REGISTRY\MACHINE\" + key.KeyPath, RegistryValueKind.String, Encoding.Unicode.GetBytes(d + "\0"))).ToArray());

    private static RegistryTreeSnapshot Verb(string name, string command)
    {
        var root = At(Shell + "\\" + name);
        return new(root, ContextMenuPolicy.StaticRule, Node(At(Shell), ""), [Node(root, "", name), Node(At(root.KeyPath + @"\command"), "command", command)]);
    }

    private static RegistryTreeSnapshot Com(string server)
    {
        var root = At(ComComponentsPolicy.ClsidKey + "\\" + Guid.NewGuid().ToString("B"));
        return new(root, ComComponentsPolicy.Rule, Node(At(ComComponentsPolicy.ClsidKey), ""), [Node(root, "", "X"), Node(At(root.KeyPath + @"\InprocServer32"), "InprocServer32", server)]);
    }

    // A target under C:\Gone is missing.
    private static string Target(RegistryTreeSnapshot t)
    {
        // Validates first, then returns the first COM server's target or the verb's parsed
        // command, or an empty string when the command cannot be parsed.
        RegistryTreePolicy.Validate(t);
        return t.RuleId == ComComponentsPolicy.Rule ? ComComponentsPolicy.Servers(t)[0].Target
            : ContextMenuPolicy.TryCommand(t.Nodes.Single(n => n.RelativePath == "command").Values[0], out var command, out _) ? command : "";
    }
}
