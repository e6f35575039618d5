/*
 * Diagnoses, changes and restores one file or folder through a review-then-apply flow. Prepare and
 * PrepareRestore inspect the item, build a plan holding a snapshot of it, and keep the plan in the
 * issued table. Execute and Restore take that plan out once, reopen the item under pinned parents,
 * insist it still matches the snapshot, and write a journal record before and after the change.
 * Reconcile settles a record left part-way by looking at what is really on disk. Disable, Clean
 * and Recover chain these steps for callers that hold no plan of their own.
 */
using System.ComponentModel;
using SystemDoctor.Core.FileTools;

namespace SystemDoctor.Windows.FileTools;

/// <summary>The saved records of one recovery folder, for restores that run outside a reviewed plan.</summary>
public sealed record FileAccessBackup(string Directory, FileAccessJournal Moves);

/// <summary>
/// Diagnoses one file or folder, applies a reviewed change to it, journals every change in the recovery folder
/// and puts the original back or re-checks it from the journal.
/// </summary>
public sealed class FileAccessService : IDisposable
{
    /// <summary>
    /// Read, write and delete sharing, so inspections never block other programs.
    /// </summary>
    const uint ShareAll = 7;
    readonly string recovery;
    /// <summary>
    /// Read on every path check, so exclusions loaded later take effect without rebuilding the
    /// service.
    /// </summary>
    readonly Func<IReadOnlyList<string>> exclusions;
    /// <summary>
    /// Execute and Restore refuse to run while this returns false.
    /// </summary>
    readonly Func<bool> ready;
    readonly string[] protectedRoots;
    readonly FileAccessJournal journal;
    /// <summary>
    /// Plans handed out and not yet taken, keyed by token; every access goes through gate.
    /// </summary>
    readonly Dictionary<Guid, FileAccessPlan> issued = [];
    readonly object gate = new();

    public FileAccessService(string recoveryDir, Func<IReadOnlyList<string>> exclusions, Func<bool> ready, string[] protectedRoots)
    {
        recovery = FileAccessPolicy.Normalize(recoveryDir);
        this.exclusions = exclusions;
        this.ready = ready;
        this.protectedRoots = protectedRoots;
        journal = new FileAccessJournal(Path.Combine(recovery, "journal"));
    }

    public string Operator => FileAccessSecurity.Operator;
    public bool IsAdministrator => FileAccessSecurity.Elevated;
    public string RecoveryDirectory => recovery;
    public string HistoryNotice => journal.Notice;
    public string ReadinessNotice => ready() ? "" : "Safety settings are not loaded yet; changes stay disabled until they are.";
    public int HistoryPage => journal.Page;
    public int HistoryPageCount => journal.PageCount;

    /// <summary>
    /// The new service has its own journal and an empty plan table, so plans issued here cannot be
    /// taken there.
    /// </summary>
    public FileAccessService WithRecoveryDirectory(string directory) => new(directory, exclusions, ready, protectedRoots);

    string Checked(string path)
    {
        // The recovery folder is added to the protected roots for every check.
        FileAccessPolicy.ValidatePath(path, exclusions(), [.. protectedRoots, recovery]);
        return FileAccessPolicy.Normalize(path);
    }

    /// <summary>
    /// Every open asks for read access, plus the audit right when the full descriptor is involved,
    /// plus the one right the action needs: write attributes, change permissions, or delete for
    /// renames, moves and folder deletion.
    /// </summary>
    static uint Rights(FileAction action, bool full) => FileAccessNative.Read | (full ? FileAccessNative.Audit : 0) | action switch
    {
        FileAction.ClearReadOnly => FileAccessNative.WriteAttributes,
        FileAction.RepairAccess or FileAction.RepairAttributesAccess => FileAccessNative.WriteDac,
        _ => FileAccessNative.Delete
    };

    public FileDiagnosis Diagnose(string path)
    {
        var full = Checked(path);
        FileAccessNative.CheckVolume(full);
        FileSnapshot s;
        using (var handle = FileAccessNative.Open(full, FileAccessNative.Read, ShareAll)) s = FileAccessNative.Inspect(handle, full);
        // Probes one right by opening with it and closing at once; any access or I/O failure
        // counts as denied.
        bool Can(uint rights)
        {
            try { using (FileAccessNative.Open(full, FileAccessNative.Read | rights, ShareAll)) return true; }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or Win32Exception) { return false; }
        }
        bool delete = Can(FileAccessNative.Delete), attributes = Can(FileAccessNative.WriteAttributes), repair = Can(FileAccessNative.WriteDac);
        var kind = s.IsDirectory ? "folder" : "file";
        var message = delete && attributes ? $"The {kind} is accessible: it can be renamed, moved to recovery or changed."
            : repair ? $"Access to the {kind} is limited; its permissions can be repaired."
            : $"Access to the {kind} is denied; its owner or an administrator must change it.";
        string Allowed(bool allowed) => allowed ? "allowed" : "denied";
        var details = $"Attributes: {(FileAttributes)s.Attributes}\nSize: {s.Length:N0} bytes\nLinks: {s.Links}\nMove or delete: {Allowed(delete)}\n" +
                      $"Change attributes: {Allowed(attributes)}\nChange permissions: {Allowed(repair)}\nPermissions: {s.Security}\nOperator: {Operator}.";
        // The last flag is set when permissions can be changed but attributes cannot.
        return new(full, s, message, true, delete, attributes, repair, details, repair && !attributes);
    }

    public FileAccessPlan Prepare(string path, FileAction action, string newLeaf)
    {
        if (!Enum.IsDefined(action)) throw new ArgumentOutOfRangeException(nameof(action));
        var full = Checked(path);
        FileAccessNative.CheckVolume(full);
        // id becomes the journal record id and, as 32 hex digits, the item's name in the recovery
        // folder; the plan gets a separate token.
        var id = Guid.NewGuid();
        var destination = action switch
        {
            FileAction.Rename => Renamed(full, newLeaf),
            FileAction.RemoveToRecovery => Path.Combine(recovery, id.ToString("N")),
            _ => full
        };
        // Checked from the path roots alone, before anything is opened.
        if (action == FileAction.RemoveToRecovery && !string.Equals(Path.GetPathRoot(full), Path.GetPathRoot(recovery), StringComparison.OrdinalIgnoreCase))
            throw new IOException("The recovery folder is on another drive; choose a recovery folder on this drive first.");
        FileSnapshot s;
        // Opening with the action's rights means a plan is only issued for a change the operator
        // can make at this moment.
        using (var handle = FileAccessNative.Open(full, Rights(action, IsAdministrator), ShareAll)) s = FileAccessNative.Inspect(handle, full, IsAdministrator);
        // Files are refused here; the rest of the folder check is left to Execute.
        if (action == FileAction.DeleteEmptyFolder && !s.IsDirectory) throw new IOException("Only an empty folder can be deleted.");
        return Issue(new(Guid.NewGuid(), id, full, action, destination, s, FileAccessNative.Parent(full), DateTime.UtcNow, false, Review(action, full, destination, s)));
    }

    string Renamed(string full, string leaf)
    {
        FileAccessPolicy.ValidateLeaf(leaf);
        var destination = Path.Combine(Path.GetDirectoryName(full)!, leaf);
        // Ordinal equality rejects an identical name; a name that differs only in letter case
        // passes and skips the exists check, which would otherwise find the item itself.
        if (string.Equals(destination, full, StringComparison.Ordinal)) throw new ArgumentException("The new name is the current name.");
        if (!string.Equals(destination, full, StringComparison.OrdinalIgnoreCase) && FileAccessNative.Exists(destination))
            throw new IOException("Another item already uses that name.");
        return Checked(destination);
    }

    static string Review(FileAction action, string path, string destination, FileSnapshot s) =>
        $"{(s.IsDirectory ? "Folder" : "File")}: {path}\n" +
        (action is FileAction.Rename or FileAction.RemoveToRecovery ? $"New location: {destination}\n" : "") +
        $"Change: {Done(action)}\nAttributes: {(FileAttributes)s.Attributes}\nPermissions: {s.Security}\n" +
        (action == FileAction.DeleteEmptyFolder ? "The empty folder is deleted for good and cannot be restored."
            : "The original is recorded in the recovery folder and can be restored from Saved originals.");

    static string Done(FileAction action) => action switch
    {
        FileAction.Rename => "Renamed.",
        FileAction.RemoveToRecovery => "Moved to the recovery folder.",
        FileAction.DeleteEmptyFolder => "Empty folder deleted.",
        FileAction.ClearReadOnly => "Read-only attribute cleared.",
        FileAction.RepairAccess => "Permissions reset to those passed down by the parent folder.",
        _ => "The operator may now change attributes."
    };

    FileAccessPlan Issue(FileAccessPlan plan)
    {
        lock (gate) issued[plan.Token] = plan;
        return plan;
    }

    void Take(FileAccessPlan plan)
    {
        if (!ready()) throw new InvalidOperationException(ReadinessNotice);
        FileAccessPlan? known;
        // Removing under the lock lets each plan be taken only once; a second take finds no known
        // plan.
        lock (gate) issued.Remove(plan.Token, out known);
        // Gets the plan, the issued copy or null, and the current time; anything it throws stops
        // the call before the item is opened.
        FileAccessPolicy.RequireCurrent(plan, known, DateTime.UtcNow);
    }

    public void Forget(FileAccessPlan plan)
    {
        lock (gate) issued.Remove(plan.Token);
    }

    public FileAccessResult Execute(FileAccessPlan plan, CancellationToken token)
    {
        if (plan.IsRestore) throw new InvalidOperationException("A restore plan is applied with Restore.");
        Take(plan);
        // The path is validated again, because the settings may have changed since Prepare.
        var full = Checked(plan.Path);
        var fullSecurity = plan.Snapshot.FullSecurity;
        // The parent chain stays pinned until the method returns, so the folder checked on the
        // next line cannot be swapped during the change.
        using var pins = FileAccessNative.Pin(Path.GetDirectoryName(full)!);
        if (FileAccessNative.Parent(full) != plan.Parent) throw new IOException("The parent folder changed after review; diagnose the item again.");
        using var handle = FileAccessNative.Open(full, Rights(plan.Action, fullSecurity));
        var before = FileAccessNative.Inspect(handle, full, fullSecurity);
        // Any difference from the reviewed snapshot stops the change before the journal is
        // written.
        if (!FileAccessNative.Same(before, plan.Snapshot)) throw new IOException("The item changed after review; diagnose it again.");
        // The last point where a cancel is honoured; once the journal entry is written, the change
        // runs to the end.
        token.ThrowIfCancellationRequested();
        var record = new FileAccessRecord(FileAccessJournal.Schema, plan.RecordId, Operator, Environment.MachineName, plan.Action, full, plan.Destination,
            before, null, plan.Parent, DateTime.UtcNow, FileAccessState.Applying, "The change was started; check it if it does not complete.");
        // Saved as Applying before the item is touched, so if the process stops mid-change,
        // Reconcile can find the record and check what happened.
        journal.Save(record);
        // Kept for the attribute and permission actions, which are all restored the same way.
        var state = FileAccessState.Repaired;
        switch (plan.Action)
        {
            case FileAction.Rename:
            case FileAction.RemoveToRecovery:
                // Created on demand for the first move into it.
                if (plan.Action == FileAction.RemoveToRecovery) Directory.CreateDirectory(recovery);
                FileAccessNative.Move(handle, plan.Destination);
                state = plan.Action == FileAction.Rename ? FileAccessState.Renamed : FileAccessState.Removed;
                break;
            case FileAction.DeleteEmptyFolder:
                FileAccessNative.DeleteEmptyChecked(handle, full, before);
                state = FileAccessState.Deleted;
                break;
            case FileAction.ClearReadOnly:
                // Only the read-only bit is cleared; the other attributes in the snapshot are
                // written back unchanged.
                FileAccessNative.SetBasicInfo(handle, before with { Attributes = before.Attributes & ~(uint)FileAttributes.ReadOnly });
                break;
            case FileAction.RepairAccess:
                FileAccessSecurity.Reset(handle);
                break;
            default:
                FileAccessSecurity.AllowAttributes(handle, before.Security);
                break;
        }
        // A deleted folder has nothing to inspect; any other item is inspected at the destination,
        // which is the original path for actions that do not move.
        var after = state == FileAccessState.Deleted ? null : FileAccessNative.Inspect(handle, plan.Destination, fullSecurity);
        record = record with { After = after, State = state, Message = Done(plan.Action) };
        journal.Save(record);
        return new(state, record.Message, record);
    }

    FileAccessRecord Owned(Guid id)
    {
        var record = journal.Load(id);
        // A record only acts for the same user on the same machine.
        if (record.Operator != Operator || record.Machine != Environment.MachineName)
            throw new UnauthorizedAccessException("This record belongs to another user or computer.");
        // A record captured with audit lists needs the audit privilege to be put back.
        if (record.Before!.FullSecurity && !IsAdministrator) throw new UnauthorizedAccessException("This record holds audit settings; open System Doctor as administrator.");
        return record;
    }

    public FileAccessPlan PrepareRestore(Guid id)
    {
        var record = Owned(id);
        // ClearReadOnly and permission changes are journalled as Repaired, so they pass; deleted
        // folders and unfinished records do not.
        if (record.State is not (FileAccessState.Renamed or FileAccessState.Removed or FileAccessState.Repaired) || record.After is null || record.Parent is null)
            throw new InvalidOperationException("This record cannot be restored in its current state; check it first.");
        var original = Checked(record.Original);
        var current = record.Destination ?? original;
        // Find must see the file identity recorded after the change, so a different item now at
        // that path is not restored.
        var s = Find(current, record.After.Identity, record.Before!.FullSecurity) ?? throw new IOException("The changed item is no longer where it was recorded; check the record.");
        // The restore plan's path is the item's current location, and its destination is the
        // original.
        return Issue(new(Guid.NewGuid(), id, current, record.Action, original, s, record.Parent, DateTime.UtcNow, true,
            $"Saved original: {original}\nNow at: {current}\nChange to undo: {Done(record.Action)}\nThe item is put back as it was recorded before the change."));
    }

    public FileAccessResult Restore(FileAccessPlan plan, CancellationToken token)
    {
        if (!plan.IsRestore) throw new InvalidOperationException("Only a restore plan can be restored.");
        Take(plan);
        var record = Owned(plan.RecordId);
        var before = record.Before!;
        var original = Checked(record.Original);
        // The original folder is pinned and checked against the record, so the item is not put
        // back into a replaced folder.
        using var pins = FileAccessNative.Pin(Path.GetDirectoryName(original)!);
        if (FileAccessNative.Parent(original) != record.Parent) throw new IOException("The original folder changed; the item cannot be put back safely.");
        using var handle = FileAccessNative.Open(plan.Path, Rights(record.Action, before.FullSecurity));
        if (!FileAccessNative.Same(FileAccessNative.Inspect(handle, plan.Path, before.FullSecurity), plan.Snapshot))
            throw new IOException("The item changed after review; prepare the restore again.");
        var moves = record.Action is FileAction.Rename or FileAction.RemoveToRecovery;
        // For a case-only rename, both names refer to the item itself, so the exists check is
        // skipped when the paths match ignoring case.
        if (moves && !string.Equals(plan.Path, original, StringComparison.OrdinalIgnoreCase) && FileAccessNative.Exists(original))
            throw new IOException("Another item now uses the original name.");
        token.ThrowIfCancellationRequested();
        // Marked Restoring with all recorded data kept, so a stopped restore can still be settled
        // by Reconcile.
        journal.Save(record with { State = FileAccessState.Restoring, Message = "The restore was started; check it if it does not complete." });
        // Moves go back by name, ClearReadOnly writes back the recorded basic info, and permission
        // actions reapply the recorded security, with audit lists when they were captured.
        if (moves) FileAccessNative.Move(handle, original);
        else if (record.Action == FileAction.ClearReadOnly) FileAccessNative.SetBasicInfo(handle, before);
        else FileAccessSecurity.Apply(handle, before.Security, before.FullSecurity);
        record = record with { After = FileAccessNative.Inspect(handle, original, before.FullSecurity), State = FileAccessState.Restored, Message = "The original was put back." };
        journal.Save(record);
        return new(record.State, record.Message, record);
    }

    FileSnapshot? Find(string path, FileIdentity identity, bool full)
    {
        // Returns null both when nothing is at the path and when a different object is there.
        if (!FileAccessNative.Exists(path)) return null;
        using var handle = FileAccessNative.Open(path, FileAccessNative.Read | (full ? FileAccessNative.Audit : 0), ShareAll);
        var s = FileAccessNative.Inspect(handle, path, full);
        return s.Identity == identity ? s : null;
    }

    /// <summary>Looks where the record says the item is and records what is really in place.</summary>
    public FileAccessResult Reconcile(Guid id)
    {
        var record = Owned(id);
        var before = record.Before!;
        // Each location is searched for the item's original identity; moved is looked up only when
        // the destination is a different name.
        var original = Find(record.Original, before.Identity, before.FullSecurity);
        var moved = record.Destination is { } d && !string.Equals(d, record.Original, StringComparison.OrdinalIgnoreCase) ? Find(d, before.Identity, before.FullSecurity) : null;
        // A rename of the letter case alone finds the item at both names; the name on disk tells which one is in place.
        var cased = original is not null && record.Destination is { } c && !string.Equals(c, record.Original, StringComparison.Ordinal) &&
            string.Equals(c, record.Original, StringComparison.OrdinalIgnoreCase) &&
            Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(c)!, Path.GetFileName(c)).Any(e => Path.GetFileName(e) == Path.GetFileName(c));
        // null means the item is in none of the expected places. For a move, an item found only at
        // the destination gives true, and one found at neither gives null; an item still at the
        // original gives false unless a case-only rename left the new name on disk. Other actions
        // compare attributes or security with before.
        bool? changed = record.Action switch
        {
            FileAction.Rename or FileAction.RemoveToRecovery => original is not null ? cased : moved is not null ? true : null,
            FileAction.DeleteEmptyFolder => original is null,
            FileAction.ClearReadOnly => original is null ? null : original.Attributes != before.Attributes,
            _ => original is null ? null : original.Security != before.Security
        };
        // An unchanged item on a record that never finished means the change never happened, so
        // the record becomes Cancelled rather than Restored.
        var (state, message) = changed switch
        {
            null => (FileAccessState.RecoveryRequired, "The item was not found where it was recorded."),
            false when record.State is FileAccessState.Prepared or FileAccessState.Applying => (FileAccessState.Cancelled, "Nothing was changed."),
            false => (FileAccessState.Restored, "The original is in place."),
            _ => (record.Action switch
            {
                FileAction.Rename => FileAccessState.Renamed,
                FileAction.RemoveToRecovery => FileAccessState.Removed,
                FileAction.DeleteEmptyFolder => FileAccessState.Deleted,
                _ => FileAccessState.Repaired
            }, "The change is in place. " + Done(record.Action))
        };
        // After keeps the last known snapshot when neither location holds the item.
        record = record with { After = moved ?? original ?? record.After, State = state, Message = message };
        journal.Save(record);
        return new(state, message, record);
    }

    public IReadOnlyList<FileAccessRecord> History(int page = 0, CancellationToken token = default) => journal.Read(page, token);

    FileAccessResult RemoveChecked(string path, FileSnapshot expected, CancellationToken token)
    {
        // Runs the full prepare and execute path; the plan is forgotten in finally, so an aborted
        // one does not stay in the table.
        var plan = Prepare(path, FileAction.RemoveToRecovery, "");
        try
        {
            // The fresh snapshot must match the one from the scan, so an item that changed since
            // then is left alone.
            if (!FileAccessNative.Same(plan.Snapshot, expected)) throw new IOException("The item changed after it was scanned.");
            return Execute(plan, token);
        }
        finally { Forget(plan); }
    }

    /// <summary>Moves each reviewed item to the recovery folder when it is still as it was reviewed.</summary>
    public IReadOnlyList<FileAccessResult> Disable(IEnumerable<FileAccessPlan> plans, CancellationToken token) =>
        plans.Select(p => RemoveChecked(p.Path, p.Snapshot, token)).ToArray();

    /// <summary>
    /// Results come back in item order; an exception from one item ends the whole call.
    /// </summary>
    public IReadOnlyList<FileAccessResult> Clean((string Path, FileSnapshot Snapshot)[] items, CancellationToken token) =>
        items.Select(i => RemoveChecked(i.Path, i.Snapshot, token)).ToArray();

    public FileAccessResult Recover(Guid id, bool reconcile, CancellationToken token)
    {
        if (reconcile) return Reconcile(id);
        var plan = PrepareRestore(id);
        try { return Restore(plan, token); }
        finally { Forget(plan); }
    }

    /// <summary>
    /// Compares the original folder's current permissions with the text the caller captured through
    /// FileAccessSecurity.Expected, and refuses the restore when they differ.
    /// </summary>
    public Task<FileAccessResult> RestoreAsync(Guid id, CancellationToken token, string expectedSecurity) => Task.Run(() =>
    {
        var original = journal.Load(id).Original;
        if (FileAccessSecurity.Expected(item: original, scope: Path.GetDirectoryName(original)!) != expectedSecurity)
            throw new IOException("The permissions of the original folder changed; the item is not put back.");
        // Runs on the thread pool; the token also cancels the task if it has not started yet.
        return Recover(id, false, token);
    }, token);

    public Task<FileAccessResult> ReconcileAsync(Guid id, CancellationToken token) => Task.Run(() => Reconcile(id), token);

    public FileAccessBackup RecoveryBackup(Guid id, CancellationToken token)
    {
        // Reads the whole timeline just to confirm the record belongs to this recovery folder.
        if (!journal.Timeline(token).Any(r => r.Id == id)) throw new IOException("The record is not in this recovery folder.");
        return new(recovery, journal);
    }

    public void Dispose()
    {
        // Clearing drops every outstanding plan, so Take finds none of them afterwards.
        lock (gate) issued.Clear();
    }
}
