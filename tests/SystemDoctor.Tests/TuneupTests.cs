/*
 * Drives the tune-up engine against an in-memory backend, with receipts written to a temporary
 * folder for each test. Review turns requests into a plan, apply writes values and receipts,
 * history lists the receipts and restore puts the old values back. Other tests cover catalog
 * validation and values changed since review. They also cover receipts from another identity,
 * altered receipts, and the helpers for resource deltas and storage descriptor flags.
 */
using System.Diagnostics;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Tuneup;
using SystemDoctor.Windows.RegistryMaintenance;

namespace SystemDoctor.Tests;

public sealed class TuneupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own receipt folder, deleted
    /// again in Dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("sd-tuneup-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // As the Tune-up page builds it: receipts in RegistryBackupStorage under the job's folder.
    private TuneupEngine Engine(FakeBackend backend) => new(backend, new TuneupRepository(new RegistryBackupStorage(folder)));

    [Fact]
    public void PresetIsReviewedAppliedListedAndRestored()
    {
        var backend = new FakeBackend();
        var engine = Engine(backend);
        Assert.Equal(TuneupCatalog.Rules.Count, engine.Analyze().Count);

        var plan = engine.Review([new TuneupRequest(TuneupRuleIds.GameMode, TuneupValue.Dword(1))]);
        var record = Assert.Single(engine.Apply(plan, CancellationToken.None));
        Assert.Equal(TuneupState.Verified, record.State);
        // The fake starts every Dword rule at 0, so this 1 proves the write reached the backend.
        Assert.Equal(TuneupValue.Dword(1), backend.Values["game-mode"]);

        var history = engine.History(CancellationToken.None);
        Assert.Equal((0, 1), (history.Page, history.PageCount));
        Assert.Equal(record, Assert.Single(history.Records));
        Assert.Empty(history.Warnings);

        Assert.Equal(TuneupState.Restored, engine.Restore(record.Id, CancellationToken.None).State);
        // Restore brings the value back to the fake's starting 0.
        Assert.Equal(TuneupValue.Dword(0), backend.Values["game-mode"]);
        Assert.Equal(TuneupState.Restored, Assert.Single(engine.History(CancellationToken.None).Records).State);
    }

    [Fact]
    public void ValuesOutsideTheRuleAndRepeatedOrEmptyReviewsAreRefused()
    {
        // Each of these throws: a Dword the rule does not allow, a Power value for a Dword rule,
        // Absent for the power plan, and the NetworkThrottlingIndex id.
        Assert.Throws<IOException>(() => TuneupCatalog.Validate("game-mode", TuneupValue.Dword(2)));
        Assert.Throws<IOException>(() => TuneupCatalog.Validate("game-mode", TuneupValue.Power(Guid.NewGuid())));
        Assert.Throws<IOException>(() => TuneupCatalog.Validate(TuneupRuleIds.PowerPlan, TuneupValue.Absent));
        Assert.Throws<IOException>(() => TuneupCatalog.Validate("NetworkThrottlingIndex", TuneupValue.Dword(0)));
        // Absent is accepted for transparency, and any Guid for the power plan.
        TuneupCatalog.Validate("transparency", TuneupValue.Absent);
        TuneupCatalog.Validate(TuneupRuleIds.PowerPlan, TuneupValue.Power(Guid.NewGuid()));

        var engine = Engine(new FakeBackend());
        var twice = new TuneupRequest("telemetry", TuneupValue.Dword(1));
        Assert.Throws<IOException>(() => engine.Review([twice, twice]));
        Assert.Throws<IOException>(() => engine.Review([]));
        // Dword(0) is what the fake already holds for telemetry, and this request is refused as
        // well.
        Assert.Throws<IOException>(() => engine.Review([new TuneupRequest("telemetry", TuneupValue.Dword(0))]));
    }

    [Fact]
    public void AValueChangedSinceReviewIsKeptAndForeignReceiptsAreRefused()
    {
        var backend = new FakeBackend();
        var engine = Engine(backend);
        var plan = engine.Review([new TuneupRequest("transparency", TuneupValue.Dword(1)), new TuneupRequest("telemetry", TuneupValue.Dword(1))]);
        // Both values change after review: transparency no longer matches what was probed, and
        // telemetry already holds its target.
        backend.Values["transparency"] = TuneupValue.Absent;
        backend.Values["telemetry"] = TuneupValue.Dword(1);

        var records = engine.Apply(plan, CancellationToken.None);
        // The fake's CompareExchange throws when the current value differs from the one seen at
        // review, so every record stays Prepared, telemetry's included, and Prepared receipts are
        // not listed in history.
        Assert.All(records, r => Assert.Equal(TuneupState.Prepared, r.State));
        Assert.Equal(TuneupValue.Absent, backend.Values["transparency"]);
        Assert.Empty(engine.History(CancellationToken.None).Records);

        var other = new FakeBackend("someone else");
        // Both engines share the folder. A plan reviewed under identity "me" is refused by an
        // engine whose backend reports another identity, and so is restoring my receipt.
        Assert.Throws<IOException>(() => Engine(other).Apply(engine.Review([new TuneupRequest("game-mode", TuneupValue.Dword(1))]), CancellationToken.None));
        var mine = Assert.Single(engine.Apply(engine.Review([new TuneupRequest("game-mode", TuneupValue.Dword(1))]), CancellationToken.None));
        Assert.Throws<IOException>(() => Engine(other).Restore(mine.Id, CancellationToken.None));
        Assert.Equal(TuneupValue.Dword(1), backend.Values["game-mode"]);
    }

    [Fact]
    public void CorruptAndTamperedReceiptsAreReportedAndNotRestored()
    {
        var backend = new FakeBackend();
        var engine = Engine(backend);
        var record = Assert.Single(engine.Apply(engine.Review([new TuneupRequest("error-reporting", TuneupValue.Dword(1))]), CancellationToken.None));
        var path = Path.Combine(folder, record.Id + RegistryBackupRecord.FileExtension);
        // Changing only the stored message is enough for the receipt to be reported as a warning
        // rather than listed, alongside a file that is not JSON.
        File.WriteAllText(path, File.ReadAllText(path).Replace(record.Message, "Altered."));
        File.WriteAllText(Path.Combine(folder, Guid.NewGuid() + RegistryBackupRecord.FileExtension), "not json");

        var history = engine.History(CancellationToken.None);
        Assert.Empty(history.Records);
        Assert.Equal(2, history.Warnings.Count);
        Assert.Throws<IOException>(() => engine.Restore(record.Id, CancellationToken.None));
        Assert.Equal(TuneupValue.Dword(1), backend.Values["error-reporting"]);
    }

    [Fact]
    public void ResourceDeltasAndStorageDescriptorsAreDecoded()
    {
        var f = Stopwatch.Frequency;
        var first = new ResourceProcessSample(7, 100, "app", 0, 4096, 0);
        // 10,000,000 CPU ticks (one second at 100 ns each) over timestamps 2 * Frequency apart,
        // which is 2,000 ms, with the last argument 2, yields 25.
        var delta = ResourceDelta.Calculate(first, first with { CpuTicks = 10_000_000, Timestamp = 2 * f }, f, 2);
        Assert.Equal(25, delta.CpuPercent!.Value, 6);
        Assert.Equal(2000, delta.ElapsedMilliseconds, 6);
        // CpuPercent is null when the start time differs (100 vs 101) or when the CPU ticks fall
        // from 5 to 0.
        Assert.Null(ResourceDelta.Calculate(first, first with { StartedUtcTicks = 101, Timestamp = f }, f, 2).CpuPercent);
        Assert.Null(ResourceDelta.Calculate(first with { CpuTicks = 5 }, first with { Timestamp = f }, f, 2).CpuPercent);
        Assert.Equal(50, ResourceDelta.SystemCpu(new(0, 0, 0), new(50, 80, 20)));
        // A counter that falls between samples (10 to 5) gives null.
        Assert.Null(ResourceDelta.SystemCpu(new(10, 10, 10), new(5, 80, 20)));

        // A 12-byte buffer whose byte at index 8 is the flag under test.
        byte[] Descriptor(byte flag) => [12, 0, 0, 0, 12, 0, 0, 0, flag, 0, 0, 0];
        Assert.Equal(new StorageDescriptorFlag(true, "Available"), StorageDescriptor.DecodeFlag(Descriptor(1), 12));
        Assert.False(StorageDescriptor.DecodeFlag(Descriptor(0), 12).Value);
        Assert.Null(StorageDescriptor.DecodeFlag(Descriptor(2), 12).Value);
        // Only 1 and 0 decode. A flag of 2 gives null, and so does a length of 8, which stops
        // before the flag byte.
        Assert.Null(StorageDescriptor.DecodeFlag(Descriptor(1), 8).Value);
    }

    private sealed class FakeBackend(string identity = "me") : ITuneupBackend
    {
        /// <summary>
        /// The power plan starts at Guid.Empty and every other rule at Dword(0).
        /// </summary>
        public Dictionary<string, TuneupValue> Values { get; } = TuneupCatalog.Rules.ToDictionary(r => r.Id,
            r => r.Id == TuneupRuleIds.PowerPlan ? TuneupValue.Power(Guid.Empty) : TuneupValue.Dword(0));

        public string Identity => identity;

        public TuneupProbe Probe(string rule) => new(rule, Values[rule], true, "Ready.");

        public void CompareExchange(string rule, TuneupValue expected, TuneupValue target)
        {
            // This lets Apply see any change since review as a failure and leave the value
            // untouched.
            if (Values[rule] != expected) throw new IOException("Changed.");
            Values[rule] = target;
        }
    }
}
