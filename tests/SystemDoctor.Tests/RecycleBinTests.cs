using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RecycleBin;
using SystemDoctor.Windows.Maintenance;
using SystemDoctor.Windows.RecycleBin;

namespace SystemDoctor.Tests;

public sealed class RecycleBinTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("recyclebin-").FullName;
    string Bin => Path.Combine(dir, "Bin");
    string History => Path.Combine(dir, "RecycleBinRecovery");

    // The port that calls Windows: the $I/$R pairs of one folder through plain .NET.
    sealed class Backend(string bin) : IRecycleBinBackend
    {
        public RecycleBinScan Scan(IReadOnlyList<string> exclusions, CancellationToken token)
        {
            var items = new List<RecycleBinCandidate>();
            foreach (var metadata in Directory.GetFiles(bin, "$I*").Order())
            {
                var bytes = File.ReadAllBytes(metadata);
                var data = Path.Combine(bin, "$R" + Path.GetFileName(metadata)[2..]);
                var item = new RecycleBinCandidate(bin, metadata, data, RecycleBinMetadata.Parse(bytes), Stamp(metadata), Stamp(data), Convert.ToHexString(SHA256.HashData(bytes)));
                if (!RecycleBinPolicy.IsExcluded(item, exclusions)) items.Add(item);
            }
            return new(items, [], DateTime.UtcNow);
        }

        public RecycleBinOutcome RemoveUnchanged(RecycleBinCandidate item, Func<bool> finalAuthority)
        {
            var path = item.Metadata.OriginalPath;
            if (Stamp(item.MetadataPath) != item.MetadataStamp || Stamp(item.DataPath) != item.DataStamp) return new(path, RecycleBinOutcomeState.Kept, 0, "Changed since the scan.");
            if (!finalAuthority()) return new(path, RecycleBinOutcomeState.Kept, 0, "Not authorized.");
            File.Delete(item.DataPath);
            File.Delete(item.MetadataPath);
            return new(path, RecycleBinOutcomeState.Removed, item.Metadata.Size, "Permanently removed.");
        }

        static FileStamp Stamp(string path)
        {
            var info = new FileInfo(path);
            return new(1, 0, info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc);
        }
    }

    static byte[] Info(string original, long size, long version = 2)
    {
        var name = Encoding.Unicode.GetBytes(original + "\0");
        var bytes = new byte[28 + name.Length];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, version);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8), size);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(16), new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc());
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(24), original.Length + 1);
        name.CopyTo(bytes, 28);
        return bytes;
    }

    // A recycled file: its $I metadata and $R data; returns the original path.
    string Put(string id, string content)
    {
        Directory.CreateDirectory(Bin);
        var original = Path.Combine(dir, "Documents", id + ".txt");
        File.WriteAllBytes(Path.Combine(Bin, "$I" + id + ".txt"), Info(original, content.Length));
        File.WriteAllText(Path.Combine(Bin, "$R" + id + ".txt"), content);
        return original;
    }

    // As NativeRecycleBinMaintenance.CreateCurrentUser builds it, with the backend double and the history under the temp folder.
    RecycleBinMaintenance Service() => new(new Backend(Bin), new RecycleBinJournal(new MaintenanceStorage(History, false)));

    [Fact]
    public async Task ScanPrepareDeleteAndThePagedHistory()
    {
        string report = Put("AB12CD", "report"), notes = Put("EF34GH", "notes");
        var service = Service();

        var scan = await service.ScanAsync([]);
        Assert.Equal(new[] { report, notes }, scan.Items.Select(x => x.Metadata.OriginalPath));
        Assert.Equal((6L, new DateTime(2024, 5, 1)), (scan.Items[0].Metadata.Size, scan.Items[0].Metadata.DeletedUtc));
        var plan = service.Prepare(scan, [scan.Items[0]]);
        var result = await service.ExecuteAsync(plan, true, () => []);

        var outcome = Assert.Single(result.Outcomes);
        Assert.Equal((report, RecycleBinOutcomeState.Removed, 6L), (outcome.OriginalPath, outcome.State, outcome.Bytes));
        Assert.Equal((plan.Id, "Completed"), (result.Id, result.State));
        Assert.False(File.Exists(scan.Items[0].DataPath) || File.Exists(scan.Items[0].MetadataPath));
        Assert.True(File.Exists(scan.Items[1].DataPath));

        var page = await service.ReadHistoryPageAsync(0);
        var entry = Assert.Single(page.Entries);
        Assert.Equal((plan.Id, "Completed", 1, 0, 1), (entry.Id, entry.State, entry.Outcomes.Count, page.Page, page.PageCount));
        Assert.NotNull(entry.FinishedUtc);
        Assert.Empty(page.Warnings);
    }

    [Fact]
    public void MetadataParsesOnlyWholeVersionTwoRecords()
    {
        var parsed = RecycleBinMetadata.Parse(Info(@"C:\Users\me\a.txt", 42));
        Assert.Equal((@"C:\Users\me\a.txt", 42L), (parsed.OriginalPath, parsed.Size));

        var valid = Info("a.txt", 1);
        var unterminated = (byte[])valid.Clone();
        unterminated[^2] = (byte)'x';
        foreach (var bytes in new[] { valid[..27], valid[..^2], [.. valid, 0, 0], Info("a.txt", 1, version: 1), Info("a.txt", -1), unterminated, Info(new string('a', 32_768), 1) })
            Assert.Throws<InvalidDataException>(() => RecycleBinMetadata.Parse(bytes));
    }

    [Fact]
    public async Task ChangedExcludedAndUnconfirmedItemsStayAndPlansMustBeCurrent()
    {
        string changed = Put("CH0001", "one"), excluded = Put("EX0002", "two"), skipped = Put("SC0003", "three");
        var service = Service();

        var scan = await service.ScanAsync([skipped]);
        Assert.DoesNotContain(skipped, scan.Items.Select(x => x.Metadata.OriginalPath));
        var plan = service.Prepare(scan, scan.Items);
        File.WriteAllText(scan.Items[0].DataPath, "changed");
        var result = await service.ExecuteAsync(plan, true, () => [excluded]);
        Assert.Equal(new[] { (changed, RecycleBinOutcomeState.Kept), (excluded, RecycleBinOutcomeState.Kept) }, result.Outcomes.Select(x => (x.OriginalPath, x.State)));
        Assert.Equal("NotPerformed", result.State);
        Assert.True(scan.Items.All(x => File.Exists(x.DataPath) && File.Exists(x.MetadataPath)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExecuteAsync(plan, true, () => []));

        scan = await service.ScanAsync([]);
        plan = service.Prepare(scan, scan.Items);
        result = await service.ExecuteAsync(plan, false, () => []);
        Assert.All(result.Outcomes, x => Assert.Equal(RecycleBinOutcomeState.Kept, x.State));
        Assert.Equal(3, Directory.GetFiles(Bin, "$R*").Length);

        var stale = await service.ScanAsync([]);
        await service.ScanAsync([]);
        Assert.Throws<InvalidOperationException>(() => service.Prepare(stale, stale.Items));
    }

    [Fact]
    public async Task HistoryPagesHoldTwoHundredReportsAndReportUnreadableOnes()
    {
        var journal = new RecycleBinJournal(new MaintenanceStorage(History, false));
        var started = DateTime.UtcNow;
        var report = new RecycleBinReport(Guid.NewGuid(), started, null, "InProgress", [], [], null);
        journal.Write(report, false);
        Assert.Throws<IOException>(() => journal.Write(report with { StartedUtc = started.AddMinutes(1) }, true));
        for (var i = 0; i < 199; i++) journal.Write(report with { Id = Guid.NewGuid() }, false);
        File.WriteAllText(Path.Combine(History, Guid.NewGuid() + ".json"), "{ not json");

        var service = new RecycleBinMaintenance(new Backend(Bin), journal);
        var pages = new[] { await service.ReadHistoryPageAsync(0), await service.ReadHistoryPageAsync(1), await service.ReadHistoryPageAsync(7) };
        Assert.All(pages, x => Assert.Equal(2, x.PageCount));
        Assert.Equal(new[] { 0, 1, 1 }, pages.Select(x => x.Page));
        Assert.Equal(200, pages[0].Entries.Count + pages[0].Warnings.Count);
        Assert.Equal((200, 1), (pages[..2].Sum(x => x.Entries.Count), pages[..2].Sum(x => x.Warnings.Count)));
    }

    public void Dispose() => Directory.Delete(dir, true);
}
