/*
 * Tests the file-tools layer in three areas: FileAccessPolicy checks on leaf names, paths and plan
 * freshness; FileAccessJournal saving and reloading FileAccessRecord state changes; and journal
 * paging when record files are damaged or copied. Every test instance works under its own temp
 * root, and Dispose deletes that root recursively, so journals never carry over between tests.
 */
using SystemDoctor.Core.FileTools;

namespace SystemDoctor.Tests;

public sealed class FileToolsTests : IDisposable
{
    /// <summary>
    /// The "N" Guid format gives a unique folder name with no dashes for each test instance.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "sd-filetools-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    /// <summary>
    /// Only the written value varies here. A snapshot built with written = 2 no longer equals the
    /// default one, which is how StalePlansAreRefused simulates a file that changed after planning.
    /// </summary>
    static FileSnapshot Snapshot(long written = 1) => new(new(7, 42), false, 0x20, 1, 10, 1, 1, written, "O:BAD:(A;;FA;;;BA)", false);

    /// <summary>
    /// Each call makes fresh plan and record ids, so two plans differ in their ids, creation time
    /// and snapshot.
    /// </summary>
    static FileAccessPlan Plan(DateTime created, long written = 1) =>
        new(Guid.NewGuid(), Guid.NewGuid(), @"C:\Data\old.txt", FileAction.Rename, @"C:\Data\new.txt", Snapshot(written), new(7, 1), created, false, "review");

    [Fact]
    public void RenameIsPlannedJournalledAndRestored()
    {
        FileAccessPolicy.ValidateLeaf("new.txt");
        var plan = Plan(DateTime.UtcNow);
        // Passing the plan as its own current state at the present time is the accepted case.
        FileAccessPolicy.RequireCurrent(plan, plan, DateTime.UtcNow);
        var journal = new FileAccessJournal(Path.Combine(root, "journal"));
        var record = new FileAccessRecord(FileAccessJournal.Schema, plan.RecordId, "S-1-5-21-1", "PC", plan.Action, plan.Path, plan.Destination,
            plan.Snapshot, null, plan.Parent, DateTime.UtcNow, FileAccessState.Applying, "started");
        journal.Save(record);
        // Saving again under the same RecordId replaces the stored record instead of adding one,
        // which is why Read(0) then holds exactly one entry.
        journal.Save(record with { After = plan.Snapshot, State = FileAccessState.Renamed });
        Assert.Equal(FileAccessState.Renamed, Assert.Single(journal.Read(0)).State);
        journal.Save(journal.Load(plan.RecordId) with { State = FileAccessState.Restored });
        var restored = journal.Load(plan.RecordId);
        Assert.Equal(FileAccessState.Restored, restored.State);
        Assert.Equal(plan.Snapshot, restored.Before);
        // Asserts that no *.tmp files are left in the journal folder after the three saves.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "journal"), "*.tmp"));
    }

    [Fact]
    public void UnsafeNamesAndProtectedPathsAreRefused()
    {
        // Each of these names is refused: empty, a dot path, a trailing dot or space, separators,
        // and reserved device names with or without an extension. COM0.txt on the next line is
        // accepted.
        foreach (var leaf in new[] { "", "..", "name.", "name ", "a/b", "a\\b", "CON", "con.txt", "COM1", "lpt9.log", "NUL" })
            Assert.ThrowsAny<ArgumentException>(() => FileAccessPolicy.ValidateLeaf(leaf));
        FileAccessPolicy.ValidateLeaf("COM0.txt");
        Assert.Throws<ArgumentException>(() => FileAccessPolicy.ValidatePath("relative\\file.txt", [], []));
        Assert.True(FileAccessPolicy.WithinOrEqual(Path.Combine(root, "a", "b"), root));
        // root + "x" shares a string prefix with root but is a sibling folder. WithinOrEqual must
        // return false, so a plain prefix match would not be enough.
        Assert.False(FileAccessPolicy.WithinOrEqual(root + "x", root));
        // The checks below use drive-letter paths, so they only run on Windows.
        if (!OperatingSystem.IsWindows()) return;
        // A path inside an entry of the second list is refused.
        Assert.Throws<UnauthorizedAccessException>(() => FileAccessPolicy.ValidatePath(@"C:\Data\Keep\file.txt", [@"C:\Data\Keep"], []));
        // A path that contains an entry of the third list below it is refused too.
        Assert.Throws<UnauthorizedAccessException>(() => FileAccessPolicy.ValidatePath(@"C:\Program Files", [], [@"C:\Program Files\App"]));
        Assert.Throws<UnauthorizedAccessException>(() => FileAccessPolicy.ValidatePath(@"C:\", [], []));
    }

    [Fact]
    public void StalePlansAreRefused()
    {
        var now = DateTime.UtcNow;
        var plan = Plan(now);
        Assert.Throws<InvalidOperationException>(() => FileAccessPolicy.RequireCurrent(plan, null, now));
        Assert.Throws<InvalidOperationException>(() => FileAccessPolicy.RequireCurrent(plan, plan with { Snapshot = Snapshot(2) }, now));
        // The plan is one second older than PlanLifetime, so it is just past the limit.
        var old = Plan(now - FileAccessPolicy.PlanLifetime - TimeSpan.FromSeconds(1));
        Assert.Throws<InvalidOperationException>(() => FileAccessPolicy.RequireCurrent(old, old, now));
    }

    [Fact]
    public void DamagedRecordsAreReportedAndHistoryIsPaged()
    {
        var directory = Path.Combine(root, "journal");
        var journal = new FileAccessJournal(directory);
        var start = DateTime.UtcNow;
        // The loop runs from 0 to PageSize inclusive, so it writes PageSize + 1 records with
        // creation times one second apart. The assertion on f50 below shows the newest record
        // comes first.
        for (var i = 0; i <= FileAccessJournal.PageSize; i++)
            journal.Save(new(FileAccessJournal.Schema, Guid.NewGuid(), "S-1-5-21-1", "PC", FileAction.ClearReadOnly, @"C:\Data\f" + i, null,
                Snapshot(), null, null, start.AddSeconds(i), FileAccessState.Repaired, "done"));
        var damaged = Guid.NewGuid();
        File.WriteAllText(Path.Combine(directory, damaged.ToString("N") + ".json"), "{ not json");
        var moved = Guid.NewGuid();
        // The copy keeps the contents of an existing record under a new file name, so its stored
        // RecordId no longer matches its name. Load(moved) then throws, as for the damaged file.
        File.Copy(Directory.GetFiles(directory, "*.json").First(f => !f.Contains(damaged.ToString("N"))), Path.Combine(directory, moved.ToString("N") + ".json"));

        Assert.Equal(@"C:\Data\f50", journal.Read(0)[0].Original);
        Assert.Equal(2, journal.PageCount);
        // Page 5 does not exist. The read falls back to the last page, which holds the single
        // record left after the first page of 50, and sets Page to 1.
        Assert.Single(journal.Read(5));
        Assert.Equal(1, journal.Page);
        // The notice counts two problem files: the damaged JSON and the renamed copy.
        Assert.Contains("2 saved record", journal.Notice);
        Assert.Throws<InvalidDataException>(() => journal.Load(damaged));
        Assert.Throws<InvalidDataException>(() => journal.Load(moved));
    }
}
