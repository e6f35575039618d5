/*
 * Carries out reviewed registry removal and restore plans one item at a time. Remove and Restore
 * walk their plans, send each item to a single-value or group/tree path, and stop at the first
 * outcome that needs recovery or whose completion is unknown. Every change keeps one order:
 * validate the request, confirm the live registry still matches what was reviewed, save or update
 * the backup, reopen it verified and compare its checksum, apply the change with a re-validating
 * callback, then read back. Failure turns any caught error into an outcome, and a session that
 * reports a commit attempt makes it need recovery.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public sealed partial class RegistryMaintenanceService
{
    /// <summary>
    /// These texts are identical to RegistryMessages.MarkedRemoved and
    /// RegistryMessages.MachineRestored.
    /// </summary>
    private const string RemovedMessage = "Removed. A backup was kept.";
    private const string RestoredMessage = "Restored from the backup.";

    private RegistryOperationReport Remove(
        RegistryRemovalPlan plan, IReadOnlyList<string> exclusions, string profile, CancellationToken token)
    {
        var outcomes = new List<RegistryOutcome>();
        foreach (var item in plan.Items)
        {
            // Cancellation is checked only between items. The early report lists the items
            // finished so far and is flagged as cancelled.
            if (token.IsCancellationRequested) return new(outcomes, true);
            // A tree wins over a group: an item holding both goes through ProcessGroup, and an
            // item holding neither is treated as a single value.
            var outcome = item.Tree is not null ? ProcessGroup(item, null, null, plan.CreatedUtc, profile, token, exclusions)
                : item.Group is not null ? RemoveGroup(item, plan.CreatedUtc, profile, token)
                : RemoveValue(item, plan.CreatedUtc, exclusions, profile, token);
            outcomes.Add(outcome);
            // Later items are not attempted once one may have left the registry half-changed, so
            // nothing else moves before that item is checked.
            if (outcome.State == RegistryActionState.RecoveryRequired || outcome.CompletionUnknown) break;
        }
        return new(outcomes, token.IsCancellationRequested);
    }

    private RegistryOperationReport Restore(RegistryRestorePlan plan, string profile, CancellationToken token)
    {
        var outcomes = new List<RegistryOutcome>();
        foreach (var request in plan.Items)
        {
            if (token.IsCancellationRequested) return new(outcomes, true);
            RegistryBackupRecord record;
            try
            {
                // The backup must be the one approved: its checksum and the original's fingerprint
                // are compared with the request, then the account, then whether its state still
                // holds a removed value.
                record = this.backups.Read(request.Id);
                if (record.Checksum != request.Checksum || record.Original.Fingerprint != request.Original.Fingerprint)
                    throw new IOException("The backup changed since the restore was approved.");
                if (record.ProfileId != profile)
                    throw new IOException("This backup is for a different Registry account.");
                if (record.State is not (RegistryBackupState.Removed or RegistryBackupState.RecoveryRequired))
                    throw new IOException("This backup has no removed value to restore.");
            }
            catch (Exception error) when (RegistryErrors.Expected(error))
            {
                // A backup that fails these checks skips only this item and the loop carries on.
                // Errors that RegistryErrors.Expected rejects are not caught here.
                outcomes.Add(new(request.Original.Address, request.Id, RegistryActionState.Skipped, error.Message));
                continue;
            }
            // Records holding a group or tree go to RestoreGroup, and plain values go to
            // RestoreValue.
            var outcome = record.Group is not null || record.Tree is not null
                ? RestoreGroup(request, record, plan.CreatedUtc, profile, token)
                : RestoreValue(record, plan.CreatedUtc, profile, token);
            outcomes.Add(outcome);
            if (outcome.State == RegistryActionState.RecoveryRequired || outcome.CompletionUnknown) break;
        }
        return new(outcomes, token.IsCancellationRequested);
    }

    private RegistryOutcome RemoveValue(
        RegistryCandidate item, DateTime created, IReadOnlyList<string> exclusions, string profile, CancellationToken token)
    {
        RegistryBackupRecord? record = null;
        IRegistryValueSession? session = null;
        try
        {
            ValidateRequest(created, profile);
            // Expanded items must have been issued for this plan's creation time before the
            // registry is even opened.
            if (RegistryRules.IsExpanded(item)) RequireIssued(item, created);
            GuardSoftware(item.Original, false);
            // The write session is kept in session so the catch can still ask whether a commit was
            // attempted after the using scope has disposed it.
            using var current = session = this.backend.Open(item.Original.Address, true);
            RequireRemoval(item, current.Read(), exclusions);
            // The backup is created before any removal starts, so every removal that begins has a
            // saved original.
            record = this.backups.Create(profile, item);
            // The verified backup handle stays open for the whole removal. The callback lets
            // Remove repeat the request and software checks during the change.
            using (var verified = this.backups.OpenVerified(record.Id))
            {
                if (verified.Record.Checksum != record.Checksum) throw new IOException("The backup changed before the value was removed.");
                current.Remove(item, exclusions, token, () => { ValidateRequest(created, profile); GuardSoftware(item.Original, false); });
            }
            // A value that can still be read after Remove returns counts as a failure, not a
            // success.
            if (current.Read() is not null) throw new IOException("The registry value is still present after removal.");
            return Complete(record, item.Original.Address, RegistryActionState.Removed, RemovedMessage);
        }
        catch (Exception error) when (error is OperationCanceledException || RegistryErrors.Expected(error))
        {
            // record is still null if the error came before the backup was created. A removal has
            // no earlier backup, so the last argument is null.
            return Failure(error, session?.CommitAttempted == true, record, item.Original.Address, null);
        }
    }

    private RegistryOutcome RestoreValue(RegistryBackupRecord record, DateTime created, string profile, CancellationToken token)
    {
        var original = record.Original;
        RegistryBackupRecord? restoring = null;
        IRegistryValueSession? session = null;
        try
        {
            ValidateRequest(created, profile);
            GuardSoftware(original, true);
            using var current = session = this.backend.Open(original.Address, true);
            // A restore never overwrites: an existing value at the address stops it before the
            // backup is touched.
            if (current.Read() is not null) throw new IOException("A registry value already exists at the original location.");
            // The backup is marked Restoring before the write, and the outcome completes that
            // updated record rather than the one read from disk.
            restoring = this.backups.Update(record, RegistryBackupState.Restoring, "Restoring.");
            using (var verified = this.backups.OpenVerified(restoring.Id))
            {
                if (verified.Record.Checksum != restoring.Checksum) throw new IOException("The backup changed before the value was restored.");
                current.Restore(original, token, () => { ValidateRequest(created, profile); GuardSoftware(original, true); });
            }
            // Success needs the read-back fingerprint to equal the saved original. A value that is
            // still missing reads as null and fails too.
            if (current.Read()?.Fingerprint != original.Fingerprint) throw new IOException("The restored registry value does not match the backup.");
            return Complete(restoring, original.Address, RegistryActionState.Restored, RestoredMessage);
        }
        catch (Exception error) when (error is OperationCanceledException || RegistryErrors.Expected(error))
        {
            // The pre-Restoring record is passed so that, when no commit was attempted, the
            // outcome can point back at the backup as it was.
            return Failure(error, session?.CommitAttempted == true, restoring, original.Address, record);
        }
    }

    /// <summary>Removes (item) or restores (request, record) one reviewed group or tree as a unit.</summary>
    private RegistryOutcome ProcessGroup(
        RegistryCandidate? item, RegistryRestoreRequest? request, RegistryBackupRecord? record, DateTime created, string profile,
        CancellationToken token, IReadOnlyList<string>? exclusions = null)
    {
        // A non-null request selects restore, and then record must be non-null; otherwise item
        // must be.
        var restoring = request is not null;
        var group = restoring ? record!.Group : item!.Group;
        var tree = restoring ? record!.Tree : item!.Tree;
        var address = restoring ? record!.Original.Address : item!.Original.Address;
        // Exclusions matter only for tree removal and inspection, so restores run with an empty
        // list.
        exclusions ??= [];
        RegistryBackupRecord? saved = null;
        IRegistryGroupSession? groupSession = null;
        IRegistryTreeSession? treeSession = null;
        // Validate is the callback that sessions call during the change. Change saves the backup,
        // rechecks its checksum through a verified handle immediately before changing anything,
        // and leaves the record in saved for Failure.
        void Validate() => ValidateRequest(created, profile);
        RegistryBackupRecord Save() => restoring
            ? this.backups.Update(record!, RegistryBackupState.Restoring, "Restoring.")
            : this.backups.Create(profile, item!);
        void Change(Action change)
        {
            saved = Save();
            using var verified = this.backups.OpenVerified(saved.Id);
            if (verified.Record.Checksum != saved.Checksum) throw new IOException("The backup changed before the registry was changed.");
            change();
        }
        try
        {
            Validate();
            // Only removals check issue against the plan time; restores rely on the backup checks
            // already made in Restore.
            if (!restoring) RequireIssued(item!, created);
            if (tree is not null)
            {
                // Tree work needs the backend to also implement IRegistryTreeBackend; otherwise
                // the item fails before any backup is written.
                if (this.backend is not IRegistryTreeBackend trees) throw new IOException("Registry tree changes are unavailable.");
                RegistryTreePolicy.Validate(tree, true);
                // For removal, the live tree is re-inspected with the same exclusions and must
                // still be eligible and carry the previewed fingerprint.
                if (restoring) trees.ValidateRestore(tree);
                else if (trees.InspectTree(tree, exclusions) is var inspected && (!RegistryRules.Eligible(inspected) || inspected.Tree?.Fingerprint != tree.Fingerprint))
                    throw new IOException("The registry tree changed since the preview was created.");
                using var session = treeSession = trees.OpenTree(tree, true);
                // Before the change, a restore needs the key absent and a removal needs the tree
                // exactly as previewed. The check after the change is the mirror image.
                if (restoring ? session.Read() is not null : session.Read()?.Fingerprint != tree.Fingerprint)
                    throw new IOException(restoring ? "The registry key already exists." : "The registry tree changed since the preview was created.");
                Change(() => { if (restoring) session.Restore(tree, token, Validate); else session.Remove(tree, exclusions, token, Validate); });
                if (restoring ? session.Read()?.Fingerprint != tree.Fingerprint : session.Read() is not null)
                    throw new IOException("The registry tree does not match after the change.");
            }
            else
            {
                // Group work likewise needs the backend to implement IRegistryGroupBackend, and
                // the snapshot must pass ValidateGroup before a session opens.
                if (this.backend is not IRegistryGroupBackend groups) throw new IOException("Registry group changes are unavailable.");
                if (!RegistryRules.ValidateGroup(group!, out var reason)) throw new IOException(reason);
                using var session = groupSession = groups.OpenGroup(group!, true);
                var current = session.Read();
                // A restore requires the group to satisfy EmptyMatches, the same condition a
                // successful removal must leave behind below. A removal requires the previewed
                // fingerprint.
                if (restoring ? current is null || !RegistryRules.EmptyMatches(group!, current) : current?.Fingerprint != group!.Fingerprint)
                    throw new IOException(restoring ? "The registry group changed since it was cleaned." : "The registry group changed since the preview was created.");
                Change(() => { if (restoring) session.Restore(group!, token, Validate); else session.Remove(group!, token, Validate); });
                var after = session.Read();
                if (restoring ? after?.Fingerprint != group!.Fingerprint : after is null || !RegistryRules.EmptyMatches(group!, after))
                    throw new IOException("The registry group does not match after the change.");
            }
            // saved is set here because Change always runs before this point on success.
            return Complete(saved, address, restoring ? RegistryActionState.Restored : RegistryActionState.Removed,
                restoring ? RestoredMessage : RemovedMessage);
        }
        catch (Exception error) when (error is OperationCanceledException || RegistryErrors.Expected(error))
        {
            // Only one of the two sessions is ever opened. If either reports a commit attempt, the
            // outcome becomes RecoveryRequired.
            var attempted = groupSession?.CommitAttempted == true || treeSession?.CommitAttempted == true;
            return Failure(error, attempted, saved, address, restoring ? record : null);
        }
    }

    /// <summary>A change that began may have been applied: recovery is required. Otherwise a restore keeps its backup as it was.</summary>
    private RegistryOutcome Failure(
        Exception error, bool attempted, RegistryBackupRecord? saved, RegistryAddress address, RegistryBackupRecord? original)
    {
        // A cancellation before commit gives NotPerformed with a fixed message, an expected error
        // before commit gives Failed with its own message, and any error after a commit attempt
        // gives RecoveryRequired.
        var cancelled = error is OperationCanceledException;
        var state = attempted ? RegistryActionState.RecoveryRequired : cancelled ? RegistryActionState.NotPerformed : RegistryActionState.Failed;
        var message = cancelled
            ? attempted ? "Cancelled while the Registry change was in progress; check the item before retrying." : "Cancelled before the Registry was changed."
            : error.Message;
        // The original backup's id is passed whenever a restore had one, but the record itself
        // only when no change began.
        return Complete(saved, address, state, message, original?.Id, attempted ? null : original);
    }
}
