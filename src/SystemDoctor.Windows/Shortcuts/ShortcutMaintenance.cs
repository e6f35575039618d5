/*
 * Scans the shortcut roots for .lnk files, records for each one its target, the link file's stamp
 * and a SHA-256 of its bytes, and marks it removable only when its target is missing on a local
 * drive and nothing protects it. Removal works from a reviewed plan. Just before each delete it
 * reads the link again and compares all three values with the scan, then writes a backup in
 * Prepared state, deletes the file, and moves the backup to Removed or NotRemoved. Restore writes
 * a stored backup back only if it still equals the reviewed request and nothing occupies the
 * original path. Roots and exclusions bound every path that is removed or restored.
 */
using System.Security.Cryptography;
using SystemDoctor.Core.Shortcuts;

namespace SystemDoctor.Windows.Shortcuts;

/// <summary>Finds shortcuts whose local target is gone, removes reviewed ones after a backup, and restores backups.</summary>
public sealed class ShortcutMaintenance : IShortcutMaintenance
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, passed to ShortcutFiles.Open when a link is reopened for
    /// removal.
    /// </summary>
    const int MaximumLinkBytes = 1024 * 1024;

    private readonly IShortcutBackupStore store;
    private readonly IReadOnlyList<ShortcutRoot> roots;
    private readonly IShortcutLinkReader links;

    /// <summary>The program's instance: the shell's link reader, the default roots, backups under appDataDirectory\Shortcuts.</summary>
    public ShortcutMaintenance(string appDataDirectory)
        : this(new ShortcutBackupStore(Path.Combine(appDataDirectory, "Shortcuts")), ShortcutInspector.Roots(), new ShortcutInspector()) { }

    public ShortcutMaintenance(IShortcutBackupStore store, IReadOnlyList<ShortcutRoot> roots, IShortcutLinkReader links)
    {
        this.store = store;
        // Roots with a blank path are dropped here, once. GetFolderPath returns an empty string
        // for a folder that does not exist, and this keeps Directory.Exists and IsWithin from ever
        // seeing an empty root.
        this.roots = roots.Where(r => !string.IsNullOrWhiteSpace(r.Path)).ToArray();
        this.links = links;
    }

    /// <summary>
    /// Cancellation is checked before each link. A cancel throws OperationCanceledException out of
    /// the task instead of returning a partial scan.
    /// </summary>
    public Task<ShortcutScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) => Task.Run(() =>
    {
        var items = new List<ShortcutCandidate>();
        var warnings = new List<string>();
        // Root folders that do not exist are passed over with no warning.
        foreach (var root in roots.Where(r => Directory.Exists(r.Path)))
        {
            IEnumerable<string> files;
            try
            {
                // ToArray runs the whole listing inside the try, so a listing error becomes one
                // warning for that root instead of escaping from the loop. Reparse points are
                // skipped so the walk does not follow linked folders out of the root, and
                // inaccessible subfolders are passed over.
                files = Directory.EnumerateFiles(root.Path, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).ToArray();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"{root.Path} could not be read: {e.Message}");
                continue;
            }
            foreach (var path in files)
            {
                token.ThrowIfCancellationRequested();
                // A link whose own path is excluded is left out of the scan entirely. A link with
                // an excluded target still yields a candidate, marked not removable.
                if (Excluded(path, exclusions)) continue;
                items.Add(Inspect(root, path, exclusions));
            }
        }
        return new ShortcutScan(Guid.NewGuid(), DateTime.UtcNow, items, warnings);
    }, token);

    private ShortcutCandidate Inspect(ShortcutRoot root, string path, IReadOnlyList<string> exclusions)
    {
        try
        {
            // The hash comes from the bytes read here, and the stamp comes from a separate open
            // inside links.Read. Remove compares both later.
            var sha = Hash(File.ReadAllBytes(path));
            var (target, stamp) = links.Read(path);
            var state = ShortcutInspector.ProbeTarget(target);
            // The MissingLocal reasons are checked in priority order: excluded target, then more
            // than one link, then a root that cannot remove. Example: a missing target in
            // CommonStartMenu for a non-administrator, with Links == 1, gives "Shortcuts in this
            // location are not removed."
            var reason = state switch
            {
                ShortcutTargetState.MissingLocal when Excluded(target, exclusions) => "The target is in an excluded location.",
                ShortcutTargetState.MissingLocal when stamp.Links != 1 => "The shortcut file has more than one link.",
                ShortcutTargetState.MissingLocal when !root.CanRemove => "Shortcuts in this location are not removed.",
                ShortcutTargetState.MissingLocal => "The target no longer exists on this computer.",
                ShortcutTargetState.Present => "The target exists.",
                ShortcutTargetState.NetworkOrUnknown => "The target is on a network or is not a file path.",
                _ => "The target's drive is not available."
            };
            // Repeats the four conditions of the MissingLocal branches above. If one changes, the
            // other must change with it, or the flag and the reason shown will disagree.
            var canRemove = state == ShortcutTargetState.MissingLocal && root.CanRemove && stamp.Links == 1 && !Excluded(target, exclusions);
            return new ShortcutCandidate(root.Id, path, target, state, stamp, sha, canRemove, reason);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // An unreadable link becomes an Unavailable, non-removable candidate with an empty
            // target, an empty hash and a default stamp, so one bad file does not end the scan.
            return new ShortcutCandidate(root.Id, path, "", ShortcutTargetState.Unavailable, new(0, 0, 0, default, default), "", false, "The shortcut could not be read: " + e.Message);
        }
    }

    /// <summary>
    /// The token is not passed to Task.Run. It is checked between candidates, each remaining
    /// candidate is reported NotPerformed, and the report's flag says whether cancellation had been
    /// seen by the end.
    /// </summary>
    public Task<ShortcutOperationReport> RemoveAsync(ShortcutPlan plan, IReadOnlyList<string> exclusions, CancellationToken token = default) => Task.Run(() =>
    {
        var outcomes = new List<ShortcutOutcome>();
        foreach (var candidate in plan.Candidates)
        {
            if (token.IsCancellationRequested)
            {
                outcomes.Add(new(candidate.Path, null, ShortcutOutcomeState.NotPerformed, "Cancelled before this shortcut."));
                continue;
            }
            outcomes.Add(Remove(candidate, exclusions));
        }
        return new ShortcutOperationReport(outcomes, token.IsCancellationRequested);
    });

    private ShortcutOutcome Remove(ShortcutCandidate candidate, IReadOnlyList<string> exclusions)
    {
        // The root is looked up again from this instance's roots instead of being taken from the
        // plan. The candidate's path must lie strictly inside that root's folder.
        var root = roots.FirstOrDefault(r => r.Id == candidate.RootId);
        if (root is null || !root.CanRemove || !IsWithin(candidate.Path, root.Path) || Excluded(candidate.Path, exclusions) || Excluded(candidate.Target, exclusions))
            return new(candidate.Path, null, ShortcutOutcomeState.Skipped, "The shortcut is outside the reviewed locations or excluded.");
        Guid? backupId = null;
        try
        {
            // The link is read again here, and its bytes are read under the lease. Both are
            // compared with what the scan recorded.
            var (target, stamp) = links.Read(candidate.Path);
            using (var lease = ShortcutFiles.Open(Path.GetDirectoryName(candidate.Path)!, candidate.Path, true, MaximumLinkBytes))
            {
                // Any difference from the scan skips the delete. So does a target that exists
                // again or is no longer a local path. A plan can therefore only delete exactly
                // what was reviewed.
                if (stamp != candidate.Stamp || Hash(lease.Content) != candidate.Sha256 || target != candidate.Target
                    || ShortcutInspector.ProbeTarget(target) != ShortcutTargetState.MissingLocal)
                    return new(candidate.Path, null, ShortcutOutcomeState.Skipped, "The shortcut or its target changed after the scan.");
                var backup = new ShortcutBackup(Guid.NewGuid(), root.Id, root.Path, candidate.Path, target, stamp, lease.Content,
                    candidate.Sha256, DateTime.UtcNow, ShortcutBackupState.Prepared, "Backed up before removal.");
                // The backup is stored in Prepared state before the delete. A failure between here
                // and File.Delete leaves a backup record rather than a lost shortcut.
                store.Create(backup);
                backupId = backup.Id;
            }
            // The delete runs after the lease is disposed.
            File.Delete(candidate.Path);
            store.UpdateState(backupId.Value, ShortcutBackupState.Removed, "Removed after backup.");
            return new(candidate.Path, backupId, ShortcutOutcomeState.Removed, "Removed after backup.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or System.Runtime.InteropServices.COMException)
        {
            // If a backup exists and the file is gone, the outcome is Removed even though an
            // exception occurred, and the backup stays in Prepared state. If the backup exists and
            // the file is still there, the backup is marked NotRemoved, and a failure of that
            // update is swallowed so the original error is what gets reported. If the failure came
            // before the backup was created, backupId is null and the outcome is Failed.
            var removed = backupId is not null && !File.Exists(candidate.Path);
            if (backupId is not null && !removed)
                try { store.UpdateState(backupId.Value, ShortcutBackupState.NotRemoved, e.Message); } catch (Exception) { }
            return new(candidate.Path, backupId, removed ? ShortcutOutcomeState.Removed : ShortcutOutcomeState.Failed, e.Message, removed);
        }
    }

    public Task<ShortcutBackupRead> ReadBackupsAsync(CancellationToken token = default) => Task.Run(() => store.ReadAll(token), token);

    /// <summary>
    /// Same cancellation pattern as RemoveAsync: each request after the cancel is reported
    /// NotPerformed.
    /// </summary>
    public Task<ShortcutOperationReport> RestoreAsync(IReadOnlyList<ShortcutRestoreRequest> reviewed, IReadOnlyList<string> exclusions, CancellationToken token = default) => Task.Run(() =>
    {
        var outcomes = new List<ShortcutOutcome>();
        foreach (var request in reviewed)
        {
            if (token.IsCancellationRequested)
            {
                outcomes.Add(new(request.OriginalPath, request.Id, ShortcutOutcomeState.NotPerformed, "Cancelled before this shortcut."));
                continue;
            }
            outcomes.Add(Restore(request, exclusions));
        }
        return new ShortcutOperationReport(outcomes, token.IsCancellationRequested);
    });

    private ShortcutOutcome Restore(ShortcutRestoreRequest request, IReadOnlyList<string> exclusions)
    {
        try
        {
            var backup = store.Read(request.Id);
            // The request must equal one rebuilt from the stored backup, so a backup that changed
            // after review fails instead of restoring other content.
            if (ShortcutRestoreRequest.FromBackup(backup) != request)
                return new(request.OriginalPath, request.Id, ShortcutOutcomeState.Failed, "The backup changed after it was reviewed.");
            var root = roots.FirstOrDefault(r => r.Id == backup.RootId);
            // The root's current path must equal the path stored in the backup, ignoring case. A
            // backup taken when that root resolved to a different folder is skipped.
            if (root is null || !string.Equals(root.Path, backup.RootPath, StringComparison.OrdinalIgnoreCase) || !IsWithin(backup.OriginalPath, root.Path) || Excluded(backup.OriginalPath, exclusions))
                return new(request.OriginalPath, request.Id, ShortcutOutcomeState.Skipped, "The original place is outside the shortcut locations or excluded.");
            // The restore never overwrites. A directory with the same name blocks it too.
            if (File.Exists(backup.OriginalPath) || Directory.Exists(backup.OriginalPath))
                return new(request.OriginalPath, request.Id, ShortcutOutcomeState.Skipped, "A file already exists at the original place; it was not replaced.");
            var directory = Path.GetDirectoryName(backup.OriginalPath)!;
            // Recreates any parent folders removed since the backup, for example an emptied Start
            // Menu subfolder.
            Directory.CreateDirectory(directory);
            ShortcutFiles.WriteAtomic(directory, backup.OriginalPath, backup.Content, false, 0);
            store.UpdateState(backup.Id, ShortcutBackupState.Restored, "Restored to its original place.");
            return new(request.OriginalPath, request.Id, ShortcutOutcomeState.Restored, "Restored to its original place.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            return new(request.OriginalPath, request.Id, ShortcutOutcomeState.Failed, e.Message);
        }
    }

    /// <summary>
    /// Produces 64 uppercase hex characters. This string is compared exactly with candidate.Sha256.
    /// </summary>
    private static string Hash(byte[] content) => Convert.ToHexString(SHA256.HashData(content));

    /// <summary>
    /// A path is excluded when it equals an exclusion, case-insensitively and with the exclusion's
    /// trailing separator trimmed, or when it lies inside one. Blank paths and blank exclusions
    /// never match. Example: the exclusion C:\Tools\ matches C:\Tools and C:\Tools\a.lnk but not
    /// C:\ToolsOld\a.lnk.
    /// </summary>
    private static bool Excluded(string path, IReadOnlyList<string> exclusions) =>
        !string.IsNullOrWhiteSpace(path) && exclusions.Any(e => !string.IsNullOrWhiteSpace(e) && (string.Equals(Path.TrimEndingDirectorySeparator(e), path, StringComparison.OrdinalIgnoreCase) || IsWithin(path, e)));

    /// <summary>
    /// Both sides go through GetFullPath, and the root gets exactly one trailing separator. Only
    /// strict descendants count: a root is not within itself, and a sibling folder that shares a
    /// name prefix is not within it either.
    /// </summary>
    private static bool IsWithin(string path, string root) =>
        Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
