/*
 * Summarises a quick-clean run as a list of per-stage results, with totals of removed items and
 * bytes summed across all stages.
 */
using System.Collections.Generic;
using System.Linq;
namespace SystemDoctor.Core.QuickClean;
public sealed record QuickCleanStage(
    string Name, QuickCleanState State, int Removed, long Bytes, string Detail);
public sealed record QuickCleanReport(IReadOnlyList<QuickCleanStage> Stages, bool Cancelled)
{
    /// <summary>
    /// True when the run was cancelled or any stage's State differs from the enum's default value.
    /// </summary>
    public bool NeedsAttention => Cancelled || Stages.Any(s => s.State != default);
    public int Removed => Stages.Sum(s => s.Removed);
    public long Bytes => Stages.Sum(s => s.Bytes);
}
