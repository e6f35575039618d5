/*
 * Holds performance samples and turns them into findings. A PerformanceReport averages CPU, memory
 * and disk-busy percentages over its samples, skipping any value that is non-finite or outside
 * 0–100. It marks itself Partial when samples are few or bad or when warnings exist.
 * PerformanceAssessment.Assess reads the same samples plus the volume capacity and returns one
 * finding per area, in the order CPU, memory, disk, startup disk.
 */
namespace SystemDoctor.Core.PerformanceDoctor;

public sealed record PerformanceSample(Tuneup.TuneupResourceSnapshot Resources, long? TotalMemory, long? AvailableMemory, double? DiskBusy, double? DiskBytesPerSecond, double? DiskQueue);
public sealed record PerformanceFinding(string Area, string Result, string Explanation, string Tool);
public sealed record PerformanceReport(DateTimeOffset StartedUtc, DateTimeOffset FinishedUtc, IReadOnlyList<PerformanceSample> Samples, long? SystemFreeBytes, long? SystemTotalBytes, IReadOnlyList<string> Warnings)
{
    public double? AverageCpu => Average(Samples.Select(s => s.Resources.SystemCpuPercent));
    public double? AverageMemory => Average(Samples.Select(PerformanceValidity.MemoryPercent));
    public double? AverageDisk => Average(Samples.Select(s => s.DiskBusy));
    /// <summary>
    /// Partial holds when there are fewer than six samples, when any sample has an invalid CPU,
    /// disk or memory value or an inaccessible count above zero, or when any warning exists.
    /// </summary>
    public bool Partial => Samples.Count < 6 || Samples.Any(s => !PerformanceValidity.Percent(s.Resources.SystemCpuPercent) || !PerformanceValidity.Percent(s.DiskBusy) || PerformanceValidity.MemoryPercent(s) is null || s.Resources.FirstInaccessible > 0 || s.Resources.SecondInaccessible > 0) || Warnings.Count > 0;
    private static double? Average(IEnumerable<double?> values) { var supplied = values.Where(PerformanceValidity.Percent).Select(x => x!.Value).ToArray(); return supplied.Length == 0 ? null : supplied.Average(); }
}
public static class PerformanceValidity
{
    public static bool Percent(double? value) => value is { } v && double.IsFinite(v) && v is >= 0 and <= 100;
    /// <summary>
    /// Memory percent is the used share of the total, so a total of 16 with 4 free gives 75. It is
    /// null when the total is not positive or when free lies outside 0..total.
    /// </summary>
    public static double? MemoryPercent(PerformanceSample s) => s.TotalMemory is long total && total > 0 && s.AvailableMemory is long free && free >= 0 && free <= total ? 100d * (total - free) / total : null;
}
public static class PerformanceAssessment
{
    public static IReadOnlyList<PerformanceFinding> Assess(PerformanceReport report)
    {
        var findings = new List<PerformanceFinding>();
        static void Evaluate(string area, IEnumerable<double?> values, double high, string explanation, string tool, ref List<PerformanceFinding> findings)
        {
            var valid = values.Where(PerformanceValidity.Percent).Select(v => v!.Value).ToArray();
            // With fewer than three valid values the area gets "Needs more information" and no
            // threshold test is made.
            if (valid.Length < 3) { findings.Add(new PerformanceFinding(area, "Needs more information", "Fewer than three valid samples were available.", tool)); return; }
            int highCount = valid.Count(v => v >= high);
            // Sustained requires at least two-thirds of the valid values to be at or above the
            // threshold, rounded up, so with 5 valid samples ceil(3.33) = 4 must be high. If not
            // sustained, the result is "Normal" when none are high and "Insufficient evidence"
            // otherwise.
            bool sustained = highCount >= Math.Ceiling(valid.Length * 2.0 / 3.0);
            findings.Add(new PerformanceFinding(area, sustained ? "Attention recommended" : highCount == 0 ? "Normal" : "Insufficient evidence", sustained ? explanation : "High readings were high or occasional but did not meet the repeated-sample threshold.", tool));
        }
        var s = report.Samples;
        Evaluate("CPU", s.Select(x => x.Resources.SystemCpuPercent), 80, "At least two-thirds of valid samples were high, representing sustained contention.", "ProcessorTime", ref findings);
        Evaluate("Memory", s.Select(PerformanceValidity.MemoryPercent), 85, "At least two-thirds of valid samples were high, representing sustained contention.", "ProcessorTime", ref findings);
        Evaluate("Disk", s.Select(x => x.DiskBusy), 85, "At least two-thirds of valid samples were high, representing sustained busy time.", "DiskPerformance", ref findings);
        // Attention is recommended when free space is under 10,000,000,000 bytes or under a tenth
        // of the total. For example, 50,000,000,000 free of 1,000,000,000,000 passes the byte test
        // but fails the ratio at 5%. A missing or non-positive total gives "Needs more
        // information".
        findings.Add(report.SystemFreeBytes is long free && report.SystemTotalBytes is long total && total > 0 ? new PerformanceFinding("Startup disk", free < 10_000_000_000 || free / (double)total < .1 ? "Attention recommended" : "Normal", $"{free:N0} of {total:N0} bytes are free on the operating-system volume.", "ActualDriveStatistics") : new PerformanceFinding("Startup disk", "Needs more information", "Disk capacity could not be read.", "DiskPerformance"));
        return findings;
    }
}
