using SystemDoctor.Core.PerformanceDoctor;
using SystemDoctor.Core.Tuneup;
using Xunit;

namespace SystemDoctor.Tests;

public class PerformanceTests
{
    private const long Gb = 1_000_000_000;

    // One sample as WindowsPerformanceDoctor takes it: the Tune-up sampler's snapshot, physical memory, the volume's disk counters.
    private static PerformanceSample Sample(double? cpu, long available, double? disk, int inaccessible = 0) =>
        new(new TuneupResourceSnapshot(DateTimeOffset.UtcNow, 4, 1000, cpu,
            [new ResourceProcessDelta(42, 1, "busy", cpu, 500_000_000, 1000, "calculated")], inaccessible, 0, 0, 0, []),
            16 * Gb, available, disk, 1_000_000, 1);

    private static PerformanceReport Report(IEnumerable<PerformanceSample> samples, long free = 200 * Gb, IReadOnlyList<string>? warnings = null) =>
        new(DateTimeOffset.UtcNow.AddSeconds(-6), DateTimeOffset.UtcNow, [.. samples], free, 500 * Gb, warnings ?? []);

    private static string Result(IReadOnlyList<PerformanceFinding> findings, string area) => findings.Single(f => f.Area == area).Result;

    [Fact]
    public void BusyMachineGivesEachFindingAndQuietMachineNone()
    {
        var busy = Report(Enumerable.Range(0, 6).Select(_ => Sample(95, 1 * Gb, 90)), free: 5 * Gb);
        var findings = PerformanceAssessment.Assess(busy);
        Assert.False(busy.Partial);
        Assert.Equal(95, busy.AverageCpu);
        Assert.Equal(93.75, busy.AverageMemory);
        Assert.All(findings, f => Assert.Equal("Attention recommended", f.Result));
        Assert.Equal(["ProcessorTime", "ProcessorTime", "DiskPerformance", "ActualDriveStatistics"], findings.Select(f => f.Tool));

        var quiet = Report(Enumerable.Range(0, 6).Select(_ => Sample(10, 12 * Gb, 5)));
        Assert.False(quiet.Partial);
        Assert.All(PerformanceAssessment.Assess(quiet), f => Assert.Equal("Normal", f.Result));
    }

    [Fact]
    public void FewSamplesWrappedCountersAndUnreadableParts()
    {
        // Fewer samples than the doctor takes is a partial check; fewer than three valid ones cannot be judged.
        Assert.True(Report(Enumerable.Range(0, 5).Select(_ => Sample(10, 12 * Gb, 5))).Partial);
        var two = PerformanceAssessment.Assess(Report([Sample(95, 1 * Gb, 90), Sample(95, 1 * Gb, 90)]));
        Assert.All(two.Take(3), f => Assert.Equal("Needs more information", f.Result));

        // A counter that moved back gives no reading (the sampler's SystemCpu is null, a disk value out of range):
        // the check is partial and the averages leave that sample out.
        var wrapped = Report([.. Enumerable.Range(0, 5).Select(_ => Sample(20, 12 * Gb, 10)), Sample(null, 12 * Gb, 250)]);
        Assert.True(wrapped.Partial);
        Assert.Equal(20, wrapped.AverageCpu);
        Assert.Equal(10, wrapped.AverageDisk);
        Assert.Equal("Normal", Result(PerformanceAssessment.Assess(wrapped), "CPU"));

        // One high reading among six is not sustained.
        var spike = PerformanceAssessment.Assess(Report([Sample(99, 12 * Gb, 5), .. Enumerable.Range(0, 5).Select(_ => Sample(10, 12 * Gb, 5))]));
        Assert.Equal("Insufficient evidence", Result(spike, "CPU"));

        // Processes that could not be read, memory that could not be read, a warning, or no volume capacity.
        Assert.True(Report(Enumerable.Range(0, 6).Select(i => Sample(10, 12 * Gb, 5, inaccessible: i))).Partial);
        Assert.True(Report(Enumerable.Range(0, 6).Select(_ => Sample(10, 12 * Gb, 5) with { AvailableMemory = null })).Partial);
        Assert.True(Report(Enumerable.Range(0, 6).Select(_ => Sample(10, 12 * Gb, 5)), warnings: ["Disk counters for C:\\ were unavailable."]).Partial);
        var noVolume = Report(Enumerable.Range(0, 6).Select(_ => Sample(10, 12 * Gb, 5))) with { SystemFreeBytes = null };
        Assert.Equal("Needs more information", Result(PerformanceAssessment.Assess(noVolume), "Startup disk"));
    }
}
