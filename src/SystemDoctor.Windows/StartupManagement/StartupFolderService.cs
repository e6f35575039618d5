/*
 * Scans one Startup folder, either Common or current-user, and moves chosen files into a recovery
 * store that FileAccessService owns, with restore and reconcile back from it. ScanAsync stores its
 * result in issued. DisableAsync checks each selection against that stored scan before building a
 * move plan. Disable, restore and reconcile all wait on one semaphore, so only one of them runs at
 * a time. History and recovery only accept records whose original path is a direct child of this
 * folder.
 */
using System.Security.Principal;
using Microsoft.Win32;
using SystemDoctor.Core.FileTools;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.FileTools;

namespace SystemDoctor.Windows.StartupManagement;

/// <summary>Owns scoped startup-file scanning and guarded disable/restore operations.</summary>
public sealed class StartupFolderService : IDisposable
{
    /// <summary>
    /// The normalized Startup folder path; InScope requires every mutable path's parent to equal it
    /// exactly.
    /// </summary>
    private readonly string startup;
    private readonly string profile;
    private readonly bool machine;
    private readonly FileAccessService files;
    /// <summary>
    /// Allows a single holder, so disable, restore and reconcile calls run one after another.
    /// </summary>
    private readonly SemaphoreSlim mutation = new(1, 1);
    /// <summary>
    /// Guards the comparison against issued while a selection is being validated.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The most recent scan; a selection from any older scan is rejected.
    /// </summary>
    private StartupFileScan? issued;       
    /// <summary>
    /// Creates a service scoped to one Common or current-user Startup folder and one recovery root.
    /// </summary>
    public StartupFolderService(string appDataDirectory, bool machineScope = false, Func<bool>? ready = null, Func<IReadOnlyList<string>>? exclusions = null)
        : this(Environment.GetFolderPath(machineScope ? Environment.SpecialFolder.CommonStartup : Environment.SpecialFolder.Startup),
            Path.Combine(appDataDirectory, machineScope ? "startup-machine" : "startup-current"), machineScope, ready ?? (static () => false), exclusions ?? (static () => []))
    { }

    /// <summary>
    /// Each service gets its own recovery subfolder: "startup-machine" for machine scope and
    /// "startup-current" for the current user.
    /// </summary>
    internal StartupFolderService(string startup, string recovery, bool machine, Func<bool> ready, Func<IReadOnlyList<string>> exclusions)
    {
        // A relative or empty path would make the later parent-directory comparisons meaningless,
        // so construction fails early.
        if (string.IsNullOrWhiteSpace(startup) || !Path.IsPathFullyQualified(startup)) throw new IOException("Startup folder is unavailable.");
        this.startup = FileAccessPolicy.Normalize(startup);
        this.machine = machine;
        // Hashes operator, machine name, folder and scope into one id; a scan taken under a
        // different id fails validation.
        profile = RegistryHash.Of(new { FileAccessSecurity.Operator, Environment.MachineName, this.startup, machine });
        // Empty special-folder results are dropped, so only real paths are passed as protected
        // roots.
        string[] protectedRoots = Enumerable.Where(
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), AppContext.BaseDirectory
        ], static s => !string.IsNullOrWhiteSpace(s)).ToArray();
        files = new FileAccessService(recovery, exclusions, ready, protectedRoots);
    }
    public string ScopePath => startup;
    /// <summary>
    /// User scope can always mutate; Common Startup also needs an elevated process.
    /// </summary>
    public bool CanMutate => !machine || FileAccessSecurity.Elevated;
    public string? HistoryNotice => files.HistoryNotice;
    public int HistoryPage => files.HistoryPage;
    public int HistoryPageCount => files.HistoryPageCount;
    /// <summary>
    /// The path must already be in normalized form and sit directly in the folder, so Startup\a.lnk
    /// passes while Startup\sub\a.lnk and desktop.ini fail.
    /// </summary>
    private bool InScope(string path) => Path.IsPathFullyQualified(path) && string.Equals(path, FileAccessPolicy.Normalize(path), StringComparison.OrdinalIgnoreCase) 
        && string.Equals(Path.GetDirectoryName(path), startup, StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(path).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Enumerates the scoped folder and marks only usable root-child files.
    /// </summary>
    public Task<StartupFileScan> ScanAsync(CancellationToken token = default) => Task.Run(() =>
    {
        DirectoryInfo folder = new(startup);
        // A missing folder still counts as a valid empty scan and replaces issued.
        if (!folder.Exists) { issued = new StartupFileScan(startup, profile, DateTime.UtcNow, []); return issued; }
        FileSystemInfo[] raw;
        // The listing is materialized before the loop, and any enumeration error is rethrown as
        // IOException with the cause attached.
        try { raw = [.. folder.EnumerateFileSystemInfos()]; }
        catch (Exception ex) { throw new IOException(string.Format("Startup folder could not be enumerated: {0}.", ex.Message), ex); }
        List<StartupFileEntry> rows = [];
        foreach (FileSystemInfo item in raw)
        {
            token.ThrowIfCancellationRequested();
            // The first matching rule gives the block reason; an empty string means the item may
            // be disabled. The folder itself, links to it, directories, desktop.ini and reparse
            // points are all blocked.
            string reason = string.Equals(item.FullName, startup, StringComparison.OrdinalIgnoreCase) ? "The selected Startup folder is protected."
                : string.Equals(item.LinkTarget, startup, StringComparison.OrdinalIgnoreCase) ? "The selected Startup folder is protected."
                : item is DirectoryInfo ? "Directories must be reviewed from Explorer."
                : string.Equals(item.Name, "desktop.ini", StringComparison.OrdinalIgnoreCase) ? "Startup folder configuration cannot by disabled."
                : (item.Attributes & FileAttributes.ReparsePoint) == 0 ? "" : "Links and reparse paths cannot be disabled.";
            FileSnapshot? snapshot = null;
            // Only unblocked items are snapshotted, and an access or I/O failure becomes the block
            // reason instead of failing the whole scan.
            if (reason.Length == 0) try { snapshot = Snapshot(item.FullName); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { reason = ex.Message; }
            rows.Add(new(item.Name, "File", item.FullName, item.LinkTarget ?? "", "Scoped Startup folder", machine ? "Common Startup" : "Startup", item.CreationTimeUtc, 
                snapshot, reason));
        }
        // Rows are sorted by name and cut to the first 512, so any items past that limit cannot be
        // selected from this scan.
        StartupFileEntry[] ordered = [.. rows.OrderBy(static i => i.Name, StringComparer.CurrentCultureIgnoreCase)];
        if (ordered.Length > 512) ordered = [.. ordered.Take(512)];
        issued = new StartupFileScan(startup, profile, DateTime.UtcNow, ordered);
        return issued;
    }, token);

    /// <summary>The item as FileAccessService inspects it before moving it (with the audit list when elevated).</summary>
    private FileSnapshot Snapshot(string path)
    {
        // The audit flag is added only when FileAccessService reports administrator rights, and
        // the same flag is passed to Inspect.
        using var handle = FileAccessNative.Open(path, FileAccessNative.Read | (files.IsAdministrator ? FileAccessNative.Audit : 0), 7);
        return FileAccessNative.Inspect(handle, path, files.IsAdministrator);
    }

    /// <summary>
    /// Filters one history page, so a page can show fewer records than its size.
    /// </summary>
    public IReadOnlyList<FileAccessRecord> History(int page = 0, CancellationToken token = default) => files.History(page, token).Where(Owns).ToArray();

    /// <summary>
    /// Counts only file moves to recovery whose original path is in this folder.
    /// </summary>
    private bool Owns(FileAccessRecord record) => record.Action == FileAction.RemoveToRecovery && InScope(record.Original) && !record.Before.IsDirectory;

    private void RequireScope() { if (!CanMutate) throw new IOException("Administrator privilege is required for Common Startup items."); }

    private void ValidateSelection(StartupFileScan scan, StartupFileEntry item)
    {
        RequireScope();
        RegistryPolicy.RequireFresh(scan.CreatedUtc, DateTime.UtcNow);
        // Selections are compared with the stored scan by timestamp, profile and item equality,
        // and each item must still be in scope, disable-able and snapshotted.
        lock (gate)
            if (issued is null || scan.CreatedUtc != issued.CreatedUtc || scan.ProfileId != profile || !InScope(item.Path) || !item.CanDisable || item.Snapshot is null || !issued.Items.Any(i => i == item && i.CanDisable)) throw new IOException("Scan is stale or protected.");
    }
    /// <summary>
    /// Moves selected files into a service-owned disabled directory and records deterministic restoration.
    /// </summary>
    public async Task<IReadOnlyList<FileAccessResult>> DisableAsync(StartupFileScan scan, IReadOnlyList<StartupFileEntry> selected, CancellationToken token = default)
    {
        // Duplicate paths, compared case-insensitively, collapse to their first entry.
        StartupFileEntry[] items = [.. selected.DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase)];
        await mutation.WaitAsync(token).ConfigureAwait(false);
        // Select is lazy, so each item is validated only as Disable enumerates it, while the
        // semaphore is held.
        try { return await Task.Run(() => files.Disable(items.Select(i => { ValidateSelection(scan, i); return new FileAccessPlan(Guid.NewGuid(), Guid.NewGuid(), i.Path, FileAction.RemoveToRecovery, "", i.Snapshot!, FileAccessNative.Parent(i.Path), DateTime.UtcNow, false, ""); }), token), token).ConfigureAwait(false); }
        finally { mutation.Release(); }
    }

    private async Task<FileAccessResult> RecoverAsync(Guid id, bool reconcile, CancellationToken token)
    {
        await mutation.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Restore or reconcile is cut off after 30 seconds, even if the caller's token
                // never fires.
                linked.CancelAfter(TimeSpan.FromSeconds(30));
                // Only the current history page is searched; an id that is not on it makes First
                // throw.
                FileAccessRecord record = files.History(files.HistoryPage).First(r => r.Id == id);
                if (!Owns(record)) throw new IOException("Record outside the selected Startup folder.");
                // The async call is waited on synchronously inside Task.Run, so the semaphore
                // stays held until it finishes.
                if (reconcile) return files.ReconcileAsync(id, linked.Token).GetAwaiter().GetResult();
                return files.RestoreAsync(id, linked.Token, FileAccessSecurity.Expected(item: record.Original, scope: startup)).GetAwaiter().GetResult();
            }, token).ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }
    /// <summary>
    /// Restores a same-scope disabled file only after current-file and recovery-hash checks.
    /// </summary>
    public Task<FileAccessResult> RestoreAsync(Guid id, CancellationToken token = default) => RecoverAsync(id, false, token);

    /// <summary>
    /// Runs bounded transaction reconciliation under this service's mutation gate.
    /// </summary>
    public Task<FileAccessResult> ReconcileAsync(Guid id, CancellationToken token = default) => RecoverAsync(id, true, token);

    /// <summary>
    /// Disposes only the wrapped FileAccessService.
    /// </summary>
    public void Dispose() => files.Dispose();
}
