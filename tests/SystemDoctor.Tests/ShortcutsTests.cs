/*
 * Drives shortcut maintenance over a temp Desktop root holding one shortcut whose target is
 * missing and one whose target exists. A scan classifies each shortcut, the planner keeps only
 * removable ones, removal backs up the file bytes before deleting, and a restore writes those
 * bytes back. The link reader builds its stamp from the real file's length and times, so rewriting
 * a shortcut after planning makes it count as changed. The backup store is a real folder, so tests
 * can tamper with records on disk.
 */
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Shortcuts;
using SystemDoctor.Windows.Shortcuts;

namespace SystemDoctor.Tests;

public sealed class ShortcutsTests : IDisposable
{
    readonly string temp = Directory.CreateTempSubdirectory("sd-shortcuts-").FullName;
    /// <summary>
    /// Maps each shortcut path to the target the fake reader reports; tests read it to pass a
    /// target as an exclusion.
    /// </summary>
    readonly Dictionary<string, string> targets = new();
    readonly string root, broken, working;
    readonly ShortcutBackupStore store;
    readonly ShortcutMaintenance maintenance;

    public ShortcutsTests()
    {
        root = Directory.CreateDirectory(Path.Combine(temp, "Desktop")).FullName;
        broken = Path.Combine(root, "Gone.lnk");
        working = Path.Combine(root, "Here.lnk");
        File.WriteAllBytes(broken, [0x4C, 0, 0, 0, 1, 2, 3]);
        File.WriteAllBytes(working, [0x4C, 0, 0, 0, 4, 5, 6]);
        File.WriteAllText(Path.Combine(temp, "here.exe"), "x");
        // This target is never created, so the shortcut counts as broken.
        targets[broken] = Path.Combine(temp, "uninstalled", "gone.exe");
        targets[working] = Path.Combine(temp, "here.exe");
        store = new ShortcutBackupStore(Path.Combine(temp, "SystemDoctor", "Shortcuts"));
        maintenance = new ShortcutMaintenance(store, [new ShortcutRoot("Desktop", root, true)], new Links(targets));
    }

    sealed class Links(Dictionary<string, string> targets) : IShortcutLinkReader
    {
        public (string Target, FileStamp Stamp) Read(string path)
        {
            var info = new FileInfo(path);
            // Length and timestamps come from the real file, so any rewrite changes the stamp the
            // maintenance code compares.
            return (targets[path], new FileStamp(1, 1, info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc));
        }
    }

    async Task<ShortcutOperationReport> RemoveBroken()
    {
        var scan = await maintenance.ScanAsync([]);
        // Every scanned path is requested, but only the removable broken shortcut ends up in the
        // plan.
        return await maintenance.RemoveAsync(ShortcutPlanner.Create(scan, scan.Items.Select(i => i.Path), DateTime.UtcNow), []);
    }

    [Fact]
    public async Task BrokenShortcutIsRemovedAfterABackupAndRestored()
    {
        var original = File.ReadAllBytes(broken);
        var scan = await maintenance.ScanAsync([]);
        // Ordered by path, "Gone.lnk" sorts before "Here.lnk", giving MissingLocal then Present.
        Assert.Equal([ShortcutTargetState.MissingLocal, ShortcutTargetState.Present], scan.Items.OrderBy(i => i.Path).Select(i => i.State));
        var plan = ShortcutPlanner.Create(scan, scan.Items.Select(i => i.Path), DateTime.UtcNow);
        Assert.Equal(broken, Assert.Single(plan.Candidates).Path);

        var removed = await maintenance.RemoveAsync(plan, []);
        Assert.Equal(1, removed.RemovedCount);
        Assert.False(File.Exists(broken));
        Assert.True(File.Exists(working));
        var backup = Assert.Single((await maintenance.ReadBackupsAsync()).Entries);
        Assert.Equal(ShortcutBackupState.Removed, backup.State);

        var restored = await maintenance.RestoreAsync([ShortcutRestoreRequest.FromBackup(backup)], []);
        Assert.Equal(1, restored.RestoredCount);
        // The restored file has the exact bytes that were removed.
        Assert.Equal(original, File.ReadAllBytes(broken));
        Assert.Equal(ShortcutBackupState.Restored, Assert.Single((await maintenance.ReadBackupsAsync()).Entries).State);
    }

    [Fact]
    public async Task StalePlansChangedShortcutsAndExclusionsAreRefused()
    {
        var scan = await maintenance.ScanAsync([]);
        // A plan creation time 21 minutes away from the scan is rejected by the planner.
        Assert.Throws<InvalidOperationException>(() => ShortcutPlanner.Create(scan, [broken], DateTime.UtcNow.AddMinutes(21)));
        // Excluding the missing target's path leaves no shortcut removable.
        Assert.DoesNotContain((await maintenance.ScanAsync([targets[broken]])).Items, i => i.CanRemove);

        var plan = ShortcutPlanner.Create(scan, [broken], DateTime.UtcNow);
        // Rewriting the shortcut with a different length after planning changes its stamp, so
        // removal is skipped and no backup is taken.
        File.WriteAllBytes(broken, [0x4C, 0, 0, 0, 9, 9, 9, 9]);
        Assert.Equal(ShortcutOutcomeState.Skipped, Assert.Single((await maintenance.RemoveAsync(plan, [])).Outcomes).State);
        Assert.True(File.Exists(broken));
        Assert.Empty((await maintenance.ReadBackupsAsync()).Entries);
    }

    [Fact]
    public async Task RestoreRefusesAnOccupiedPlaceAndCorruptBackups()
    {
        await RemoveBroken();
        var backup = Assert.Single((await maintenance.ReadBackupsAsync()).Entries);
        // Something new now occupies the original path; the restore must skip it and leave that
        // content untouched.
        File.WriteAllText(broken, "new");
        var occupied = Assert.Single((await maintenance.RestoreAsync([ShortcutRestoreRequest.FromBackup(backup)], [])).Outcomes);
        Assert.Equal(ShortcutOutcomeState.Skipped, occupied.State);
        Assert.Equal("new", File.ReadAllText(broken));
        File.Delete(broken);

        // Backup records are stored as "<id>.json" in the store folder.
        var record = Path.Combine(temp, "SystemDoctor", "Shortcuts", backup.Id.ToString("D") + ".json");
        // Swapping the stored content for other bytes makes the record fail its check, so it reads
        // back as Corrupt while still being listed.
        File.WriteAllText(record, File.ReadAllText(record).Replace(Convert.ToBase64String(backup.Content), Convert.ToBase64String([1, 2, 3])));
        // A non-JSON record becomes a warning rather than an entry.
        File.WriteAllText(Path.Combine(temp, "SystemDoctor", "Shortcuts", Guid.NewGuid().ToString("D") + ".json"), "{ not json");
        var read = await maintenance.ReadBackupsAsync();
        Assert.Equal(ShortcutBackupState.Corrupt, Assert.Single(read.Entries).State);
        Assert.Single(read.Warnings);
        Assert.Throws<InvalidDataException>(() => store.Read(backup.Id));
        // Restoring from the corrupt record fails and creates no file.
        var corrupt = Assert.Single((await maintenance.RestoreAsync([ShortcutRestoreRequest.FromBackup(backup)], [])).Outcomes);
        Assert.Equal(ShortcutOutcomeState.Failed, corrupt.State);
        Assert.False(File.Exists(broken));
    }

    public void Dispose() => Directory.Delete(temp, true);
}
