/*
 * Runs one asynchronous Windows Update Agent search through late-bound COM, for software updates
 * that are neither installed nor hidden. It waits for the search's completion callback, reads each
 * update's title, KB ids, severity and download flag, and maps the result code and the first
 * DisplayLimit updates into a report.
 */
namespace SystemDoctor.Windows.StorageDoctor;

public sealed record SoftwareUpdateItem(string Title, string KbArticles, string Severity, bool Downloaded);

public sealed record SoftwareUpdateSearchReport(string State, DateTime CheckedAtUtc, int ObservedCount, bool Truncated, string Detail, IReadOnlyList<SoftwareUpdateItem> Updates);

/// Asks the Windows Update Agent which software updates are available; nothing is downloaded or installed.
public sealed class WindowsSoftwareUpdateSearch
{
    public const int DisplayLimit = 200;
    const string Criteria = "IsInstalled=0 AND IsHidden=0 AND Type='Software'";

    public async Task<SoftwareUpdateSearchReport> SearchAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // With throwOnError true, GetTypeFromProgID throws if the Update Agent is not registered.
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true)!)!;
        dynamic searcher = session.CreateUpdateSearcher();
        // RunContinuationsAsynchronously keeps the code after the await from running inline on the
        // agent's callback thread.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        dynamic job = searcher.BeginSearch(Criteria, new SoftwareSearchCallback(() => completed.TrySetResult()), null);
        // The registration is disposed once the search completes, so a later cancel aborts
        // nothing.
        using (token.Register(() => job.RequestAbort())) await completed.Task; // an aborted search still completes, with orcAborted
        dynamic result = searcher.EndSearch(job);
        dynamic updates = result.Updates;
        var found = new List<SoftwareUpdateItem>();
        for (int i = 0; i < (int)updates.Count; i++)
        {
            dynamic update = updates[i], kbs = update.KBArticleIDs;
            var kb = new List<string>();
            // Each id gets a "KB" prefix and the ids are joined with ", ", for example "KB123,
            // KB456".
            for (int k = 0; k < (int)kbs.Count; k++) kb.Add("KB" + (string)kbs[k]);
            found.Add(new SoftwareUpdateItem((string)update.Title, string.Join(", ", kb), (string?)update.MsrcSeverity ?? "", (bool)update.IsDownloaded));
        }
        return Report((int)result.ResultCode, found);
    }

    /// OperationResultCode: 2 succeeded, 3 succeeded with errors, 4 failed, 5 aborted (the user cancelled).
    public static SoftwareUpdateSearchReport Report(int resultCode, IReadOnlyList<SoftwareUpdateItem> found)
    {
        // Any code outside 2 to 5 maps to "Not completed".
        string state = resultCode switch { 2 => "Succeeded", 3 => "Succeeded with errors", 4 => "Failed", 5 => "Cancelled", _ => "Not completed" };
        var shown = found.Take(DisplayLimit).ToArray();
        // Example: 250 found gives 200 shown, ObservedCount 200, Truncated true and a detail of "
        // · 50 more not shown". ObservedCount counts only the shown updates.
        return new SoftwareUpdateSearchReport(state, DateTime.UtcNow, shown.Length, found.Count > shown.Length, found.Count > shown.Length ? $" · {found.Count - shown.Length:N0} more not shown" : "", shown);
    }
}
