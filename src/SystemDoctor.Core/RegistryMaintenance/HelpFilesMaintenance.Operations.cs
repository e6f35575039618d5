/*
 * Removes, restores and checks help file locations, one plan item at a time. Remove and Restore
 * stop at cancellation, and also stop after any outcome that needs recovery or whose completion is
 * unknown, so nothing more is changed while the registry state is uncertain. Before any change,
 * each item is checked again: the request, the issued plan, the live fingerprint and eligibility.
 * A backup record is written before the change, and the location is read again afterwards to
 * confirm it. Failed chooses the outcome state by whether the session attempted its commit.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>The per-location loops: record, then change through a backend session, then complete the record.</summary>
public sealed partial class HelpFilesMaintenance
{
    private RegistryOperationReport Remove(RegistryRemovalPlan plan, IReadOnlyList<string> exclusions, string profile, CancellationToken token)
    {
        var outcomes = new List<RegistryOutcome>();
        foreach (RegistryCandidate item in plan.Items)
        {
            // Cancellation between items returns the outcomes so far, flagged as cancelled.
            if (token.IsCancellationRequested) return new(outcomes, true);
            RegistryOutcome outcome = Remove(item, plan.CreatedUtc, exclusions, profile, token);
            outcomes.Add(outcome);
            // A later item is not touched while this one's result is uncertain.
            if (outcome.State == RegistryActionState.RecoveryRequired || outcome.CompletionUnknown) break;
        }
        // The flag also covers a cancellation that arrived while the last item ran.
        return new(outcomes, token.IsCancellationRequested);
    }

    private RegistryOutcome Remove(RegistryCandidate item, DateTime created, IReadOnlyList<string> exclusions, string profile, CancellationToken token)
    {
        HelpFilesRecord? record = null;
        IHelpFilesSession? session = null;
        try
        {
            // Request and Issued are checked for every item, not once per plan, so a plan that
            // becomes invalid midway stops changing things.
            Request(created, profile);
            Issued(item, created, profile);
            HelpFilesSnapshot help = item.Help ?? throw new IOException(RegistryMessages.PlanStale);
            using IHelpFilesSession current = session = backend.Open(help.Value.Address, true);
            // The location must still carry the fingerprint shown in the preview.
            if (current.Read()?.Fingerprint != help.Fingerprint) throw new IOException("The help file location changed since the preview was created.");
            // The backend inspects the location again with the current exclusions, and its target
            // must equal the preview's target, ignoring case.
            RegistryCandidate inspected = backend.Inspect(help, exclusions);
            if (!RegistryRules.Eligible(inspected) || !string.Equals(inspected.Target, item.Target, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The help file location is no longer eligible for removal.");
            // The record is created only after every check passes and before the removal, so a
            // removed location always has a backup.
            record = records.Create(profile, help);
            Original(record);
            // The callback runs Request again from inside the session while the removal is in
            // progress.
            current.Remove(record.Original, exclusions, token, () => Request(created, profile));
            // A location that can still be read after removal fails the item; if the commit had
            // begun, Failed reports recovery as required.
            if (current.Read() is not null) throw new IOException("The help file location is still present after removal.");
            return Complete(record, help.Value.Address, RegistryActionState.Removed, "Removed. A backup was kept.");
        }
        catch (Exception error) when (error is OperationCanceledException || RegistryErrors.Expected(error))
        {
            // The session is kept in an outer variable so its CommitAttempted flag is still
            // visible here after the using block has disposed it.
            return Failed(error, session?.CommitAttempted == true, record, item.Original.Address, null);
        }
    }

    private RegistryOperationReport Restore(RegistryRestorePlan plan, string profile, CancellationToken token)
    {
        var outcomes = new List<RegistryOutcome>();
        foreach (RegistryRestoreRequest request in plan.Items)
        {
            if (token.IsCancellationRequested) return new(outcomes, true);
            IHelpFilesSession? session = null;
            try
            {
                // Failures between here and the session go to the outer catch and are recorded as
                // Skipped; the continue then bypasses the stop check, so a skipped item does not
                // halt the loop.
                Request(plan.CreatedUtc, profile);
                HelpFilesRecord record = records.Read(request.Id);
                Original(record);
                // The backup's checksum and original fingerprint must both match what was
                // approved.
                if (record.Checksum != request.Checksum || record.Original.Fingerprint != request.Help?.Fingerprint)
                    throw new IOException("The backup changed since the restore was approved.");
                // Only backups whose location was removed, or that await recovery, can be
                // restored.
                if (record.State is not (RegistryBackupState.Removed or RegistryBackupState.RecoveryRequired))
                    throw new IOException("This backup has no removed help file location to restore.");
                backend.ValidateRestore(record.Original);
                try
                {
                    using IHelpFilesSession current = session = backend.Open(record.Original.Value.Address, true);
                    // An existing location is never overwritten.
                    if (current.Read() is not null) throw new IOException("A help file location already exists at the original place.");
                    current.Restore(record.Original, token, () => Request(plan.CreatedUtc, profile));
                    // The restored value's fingerprint must equal the one in the backup.
                    if (current.Read()?.Value.Fingerprint != record.Original.Value.Fingerprint)
                        throw new IOException("The restored help file location does not match the backup.");
                    outcomes.Add(Complete(record, record.Original.Value.Address, RegistryActionState.Restored, "Restored from the backup."));
                }
                catch (Exception error) when (error is OperationCanceledException || RegistryErrors.Expected(error))
                {
                    // Failures after the session opens go through Failed, which reports recovery
                    // as required if the commit had begun.
                    outcomes.Add(Failed(error, session?.CommitAttempted == true, record, request.Original.Address, request.Id));
                }
            }
            catch (Exception error) when (RegistryErrors.Expected(error))
            {
                outcomes.Add(new(request.Original.Address, request.Id, RegistryActionState.Skipped, error.Message));
                continue;
            }
            // As in Remove, an uncertain outcome ends the loop.
            if (outcomes[^1].State == RegistryActionState.RecoveryRequired || outcomes[^1].CompletionUnknown) break;
        }
        return new(outcomes, token.IsCancellationRequested);
    }

    /// <summary>Reads each location whose change may have been applied and records what is there now.</summary>
    private RegistryOperationReport CheckRecovery(IReadOnlyList<Guid> ids, CancellationToken token)
    {
        var outcomes = new List<RegistryOutcome>();
        // Duplicate ids are checked once; cancellation throws instead of returning partial
        // results.
        foreach (Guid id in ids.Distinct())
        {
            token.ThrowIfCancellationRequested();
            HelpFilesRecord record;
            try
            {
                record = records.Read(id);
                Original(record);
                if (record.State != RegistryBackupState.RecoveryRequired) throw new IOException("This backup does not need attention.");
            }
            catch (Exception error) when (RegistryErrors.Expected(error))
            {
                // No address is known for a record that can't be read or doesn't need attention,
                // so it is reported as Skipped with an empty local-machine address.
                outcomes.Add(new(new RegistryAddress(RegistryHiveScope.LocalMachine, RegistryBitness.Registry64, "", ""), id, RegistryActionState.Skipped, error.Message));
                continue;
            }
            RegistryAddress address = record.Original.Value.Address;
            try
            {
                using IHelpFilesSession session = backend.Open(address, false);
                HelpFilesSnapshot? current = session.Read();
                // If nothing is there, the record completes as Removed; a matching fingerprint
                // completes it as Restored; any other value leaves it RecoveryRequired without
                // touching the record.
                outcomes.Add(current is null
                    ? Complete(record, address, RegistryActionState.Removed, "The location is removed; its backup can be restored.")
                    : current.Value.Fingerprint == record.Original.Value.Fingerprint
                        ? Complete(record, address, RegistryActionState.Restored, "The original location is in place.")
                        : new(address, id, RegistryActionState.RecoveryRequired, "A different value is at this location; check it before restoring."));
            }
            catch (Exception error) when (RegistryErrors.Expected(error))
            {
                // If the location can't be read, the record stays RecoveryRequired.
                outcomes.Add(new(address, id, RegistryActionState.RecoveryRequired, error.Message));
            }
        }
        // The report is never flagged as cancelled, because cancellation throws before it is
        // built.
        return new(outcomes, false);
    }

    /// <summary>A change that began may have been applied: recovery is required. A restore that never began keeps its backup as it was.</summary>
    private RegistryOutcome Failed(Exception error, bool attempted, HelpFilesRecord? record, RegistryAddress address, Guid? restoring)
    {
        var cancelled = error is OperationCanceledException;
        // An attempted commit always means RecoveryRequired; without one, cancellation gives
        // NotPerformed and any other error gives Failed.
        var state = attempted ? RegistryActionState.RecoveryRequired : cancelled ? RegistryActionState.NotPerformed : RegistryActionState.Failed;
        var message = cancelled
            ? attempted ? "Cancelled while the Registry change was in progress; check the item before retrying." : "Cancelled before the Registry was changed."
            : error.Message;
        // The record is passed on for removals and for any attempted change; a restore that failed
        // before its commit, such as one with restoring set and attempted false, passes null, so
        // its backup keeps its state.
        return Complete(restoring is null || attempted ? record : null, address, state, message, restoring);
    }
}
