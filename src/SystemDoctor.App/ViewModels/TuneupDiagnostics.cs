/*
 * Turns a tuneup diagnostics snapshot, together with separately gathered network and drive lists,
 * into display-ready text rows. Create reads the snapshot's resource sample and builds a summary,
 * top-ten CPU and memory process lists and storage rows. It passes the network and drive lists
 * through unchanged and picks a notice for each from its failure flag and item count. Percent,
 * Flag and Process are the formatting helpers for these rows.
 */
using System.Globalization;
using SystemDoctor.Core.Tuneup;

namespace SystemDoctor.App.ViewModels;

public sealed record DiagnosticNetwork(string Adapter, string Type, string Link, string Dns);
public sealed record DiagnosticDrive(string Volume, string Free, string Total);
public sealed record DiagnosticField(string Label, string Value);
public sealed record DiagnosticProcess(string Name, int Pid, string Cpu, string Memory, string Elapsed, string Started);
public sealed record DiagnosticStorage(string Volume, string Trim, string SeekPenalty, string Status);
public sealed class TuneupDiagnosticsReport
{
    /// <summary>
    /// Each failure flag outranks the count: with networkFailed true the notice says unavailable
    /// even if network has items, and an empty list without a failure reports that none was
    /// detected. Only warnings with the exact ordinal "Process access denied: " prefix reach
    /// CollectionWarnings.
    /// </summary>
    public static TuneupDiagnosticsReport Create(TuneupDiagnosticsSnapshot snapshot, IReadOnlyList<DiagnosticNetwork> network, IReadOnlyList<DiagnosticDrive> drives, bool networkFailed = false, bool drivesFailed = false)
    {
        var resource = snapshot.Resources;
        // The CPU list drops processes with no CPU value, while the memory list keeps every
        // process. Ties sort by ascending Pid, so two processes at 12.5% with Pids 40 and 7 list
        // Pid 7 first. The storage Status column joins the trim status and the seek-penalty status
        // with a space.
        return new TuneupDiagnosticsReport
        {
            CollectionWarnings = resource.Warnings.Where(w => w.StartsWith("Process access denied: ", StringComparison.Ordinal)).ToArray(),
            NetworkNotice = networkFailed ? "Network configuration unavailable." : network.Count > 0 ? $"{network.Count} active adapters detected." : "No active network adapter was detected.",
            DriveNotice = drivesFailed ? "Drive information unavailable." : drives.Count > 0 ? $"{drives.Count} mounted drives detected." : "No mounted drive was reported.",
            Summary =
            [
                new("Captured", resource.CapturedUtc.ToString("u")), new("System CPU", Percent(resource.SystemCpuPercent)), new("Sampling interval", $"{resource.CpuIntervalMilliseconds:0} ms"), new("Processors", resource.LogicalProcessors <= 0 ? "N/A" : resource.LogicalProcessors.ToString()), new("Candidates", resource.Processes.Count.ToString()), new("Inaccessible", $"First: {resource.FirstInaccessible}    Second: {resource.SecondInaccessible}"), new("Lifecycle changes", $"{resource.NewOrReusedProcesses} new/reused; {resource.ExitedOrReusedProcesses} exited/reused")
            ],
            CpuProcesses = resource.Processes.Where(p=>p.CpuPercent.HasValue).OrderByDescending(p=>p.CpuPercent).ThenBy(p=>p.Pid).Take(10).Select(Process).ToArray(),
            MemoryProcesses = resource.Processes.OrderByDescending(p=>p.WorkingSetBytes).ThenBy(p=>p.Pid).Take(10).Select(Process).ToArray(),
            Restart = snapshot.RestartIndicators,
            Storage = snapshot.StorageCapabilities.Select(s=>new DiagnosticStorage(s.Volume, Flag(s.DeviceTrim), Flag(s.SeekPenalty), s.DeviceTrim.Status + " " + s.SeekPenalty.Status)).ToArray(),
            Network = network,
            Drives = drives
        };
    }
    public IReadOnlyList<DiagnosticField> Summary { get; init; } = Array.Empty<DiagnosticField>();
    public IReadOnlyList<DiagnosticProcess> CpuProcesses { get; init; } = Array.Empty<DiagnosticProcess>();
    public IReadOnlyList<DiagnosticProcess> MemoryProcesses { get; init; } = Array.Empty<DiagnosticProcess>();
    public IReadOnlyList<RestartIndicator> Restart { get; init; } = Array.Empty<RestartIndicator>();
    public IReadOnlyList<DiagnosticStorage> Storage { get; init; } = Array.Empty<DiagnosticStorage>();
    public IReadOnlyList<DiagnosticNetwork> Network { get; init; } = Array.Empty<DiagnosticNetwork>();
    public IReadOnlyList<DiagnosticDrive> Drives { get; init; } = Array.Empty<DiagnosticDrive>();
    public IReadOnlyList<string> CollectionWarnings { get; init; } = Array.Empty<string>();
    public string NetworkNotice { get; init; } = string.Empty;
    public string DriveNotice { get; init; } = string.Empty;
    /// <summary>
    /// Returns the value with one decimal and a "%" sign, or "N/A" for null. For example, 3.14159
    /// gives "3.1%", and the invariant culture keeps the decimal point a '.' on every locale. When
    /// the value is null, the left part is null and concatenates as empty, leaving "N/A".
    /// </summary>
    internal static string Percent(double? value)=>(value is {} v ? v.ToString("0.0", CultureInfo.InvariantCulture) : null)+(value is null ? "N/A" : "%");
    /// <summary>
    /// Maps the three states of the nullable flag value: null gives "N/A", false gives "Disabled"
    /// and true gives "Enabled".
    /// </summary>
    internal static string Flag(StorageDescriptorFlag flag)
    {
        return flag.Value switch { null => "N/A", false => "Disabled", true => "Enabled" };
    }
    /// <summary>
    /// An elapsed time of zero or less shows as "N/A". The start ticks are read as UTC and printed
    /// in the "u" sortable pattern ending in 'Z'. Ticks outside the DateTime range make the
    /// constructor throw.
    /// </summary>
    internal static DiagnosticProcess Process(ResourceProcessDelta p)
    {
        return new(p.Name, p.Pid, Percent(p.CpuPercent), Infrastructure.ByteSize.Format(p.WorkingSetBytes), p.ElapsedMilliseconds > 0 ? $"{p.ElapsedMilliseconds:0} ms" : "N/A", new DateTime(p.StartedUtcTicks, DateTimeKind.Utc).ToString("u"));
    }
}
