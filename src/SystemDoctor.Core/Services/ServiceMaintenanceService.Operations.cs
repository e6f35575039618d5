/*
 * Applies reviewed service plans. Disable saves each service's original settings, then disables
 * and stops it; Restore returns a service to a saved original. Both walk their plan one service at
 * a time with a fresh session, return at once on cancellation with the outcomes so far, and let
 * any other expected error fail only the current service. Fail decides whether a failed item needs
 * recovery by comparing a fresh read with the snapshot taken before the change.
 */
namespace SystemDoctor.Core.Services;

public sealed partial class ServiceMaintenanceService
{
    // Each reviewed service: verify it is unchanged since the scan, save its original, clear delayed start and set
    // it to Disabled, then stop it. Cancellation is honoured before a service changes; a started service is finished.
    private ServiceOperationReport Disable(ServiceDisablePlan plan, CancellationToken token)
    {
        var outcomes = new List<ServiceOutcome>();
        foreach (var expected in plan.Services)
        {
            if (token.IsCancellationRequested) return new(Array.AsReadOnly(outcomes.ToArray()), true);
            IServiceSession? session = null;
            ServiceSnapshot? current = null;
            ServiceBackupRecord? record = null;
            try
            {
                session = backend.Open(expected.Name, true);
                current = session.Read();
                // The live snapshot must still match the reviewed one before any backup is
                // created.
                ServiceSafetyPolicy.RequireUnchanged(expected, current);
                // The backup is saved under the backend's machine id before the first change, so
                // every change has an original to go back to.
                record = backups.Create(backend.MachineId, current);
                // Only SetStartup receives the token. The stop afterwards uses
                // CancellationToken.None, so cancellation cannot interrupt once the startup type
                // has changed.
                session.SetStartup(current, ServiceStartMode.Disabled, false, token);
                var changed = session.Read();
                RequireIdentity(current, changed);
                if (changed.State == ServiceRunState.Running) session.Stop(changed, CancellationToken.None);
                outcomes.Add(Complete(record, current.Name, ServiceActionState.Disabled, session.Read(), "Stopped and disabled after its original settings were saved."));
            }
            catch (Exception ex) when (ex is OperationCanceledException || ServiceErrors.Expected(ex))
            {
                // recordUnchanged is true here, so a disable that fails with no visible change
                // still reports its backup.
                outcomes.Add(Fail(record, true, expected.Name, session, current, ex));
                // Cancellation ends the whole plan; any other expected error moves on to the next
                // service.
                if (ex is OperationCanceledException) return new(Array.AsReadOnly(outcomes.ToArray()), true);
            }
            finally { session?.Dispose(); }
        }
        return new(Array.AsReadOnly(outcomes.ToArray()), false);
    }

    // Each reviewed backup: verify the record and the service are as reviewed, then return the startup type, delayed
    // start and running state to the saved original. A service that already matches is only recorded.
    private ServiceOperationReport Restore(ServiceRestorePlan plan, CancellationToken token)
    {
        var outcomes = new List<ServiceOutcome>();
        foreach (var item in plan.Items)
        {
            if (token.IsCancellationRequested) return new(Array.AsReadOnly(outcomes.ToArray()), true);
            IServiceSession? session = null;
            ServiceSnapshot? current = null;
            ServiceBackupRecord? record = null;
            try
            {
                record = backups.Read(item.BackupId);
                // The record must carry the checksum approved at review and belong to this machine
                // before the service is opened.
                if (record.Checksum != item.BackupFingerprint) throw new IOException("The saved original changed after the review.");
                RequireMachine(record);
                var original = record.Original;
                session = backend.Open(original.Name, true);
                current = session.Read();
                ServiceSafetyPolicy.RequireUnchanged(item.ExpectedCurrent, current);
                ServiceSafetyPolicy.RequireRestore(record, current);
                // A service already matching in start mode, delayed start and run state is
                // recorded as Skipped and left untouched.
                if (current.StartMode == original.StartMode && current.DelayedAutoStart == original.DelayedAutoStart && current.State == original.State)
                {
                    outcomes.Add(Complete(record, original.Name, ServiceActionState.Skipped, current, "Already matching the saved original; nothing was changed."));
                    continue;
                }
                var changed = current;
                // Startup is written only when the mode or the delayed flag differs, so a service
                // that needs only a start or stop gets no configuration write.
                if (current.StartMode != original.StartMode || current.DelayedAutoStart != original.DelayedAutoStart)
                {
                    session.SetStartup(current, original.StartMode, original.DelayedAutoStart, token);
                    changed = session.Read();
                    RequireIdentity(current, changed);
                }
                // Only Running-versus-Stopped mismatches are acted on; any other pairing of run
                // states is left as it is.
                if (original.State == ServiceRunState.Running && changed.State == ServiceRunState.Stopped) session.Start(changed, CancellationToken.None);
                else if (original.State == ServiceRunState.Stopped && changed.State == ServiceRunState.Running) session.Stop(changed, CancellationToken.None);
                outcomes.Add(Complete(record, original.Name, ServiceActionState.Restored, session.Read(), "Restored the saved original settings."));
            }
            catch (Exception ex) when (ex is OperationCanceledException || ServiceErrors.Expected(ex))
            {
                // recordUnchanged is false, so a restore that fails with no change passes only the
                // backup id, never the record.
                outcomes.Add(Fail(record, false, item.Original.Name, session, current, ex, item.BackupId));
                if (ex is OperationCanceledException) return new(Array.AsReadOnly(outcomes.ToArray()), true);
            }
            finally { session?.Dispose(); }
        }
        return new(Array.AsReadOnly(outcomes.ToArray()), false);
    }

    // A service seen changed after its backup was saved needs recovery. Otherwise nothing changed: a failed disable
    // records that in its backup, a failed restore leaves its backup as it was so that it stays restorable.
    private ServiceOutcome Fail(ServiceBackupRecord? record, bool recordUnchanged, string name, IServiceSession? session, ServiceSnapshot? before, Exception error, Guid? knownId = null)
    {
        ServiceSnapshot? observed = null;
        // A failed read leaves observed null. Errors that are not expected still propagate.
        try { observed = session?.Read(); } catch (Exception ex) when (ServiceErrors.Expected(ex)) { }
        // A null observed also counts as changed. For example, once a backup and a prior snapshot
        // exist, a SetStartup that throws after partly applying, or a service that can no longer
        // be read, gives RecoveryRequired.
        if (record is not null && before is not null && observed?.ReviewFingerprint != before.ReviewFingerprint)
            return Complete(record, name, ServiceActionState.RecoveryRequired, observed, "The service was changed only in part; restore its saved original. " + error.Message);
        // Otherwise cancellation becomes NotPerformed and other errors become Failed. The outcome
        // shows the fresh read if there is one, else the pre-change snapshot, and the id from
        // knownId or the record.
        return Complete(recordUnchanged ? record : null, name, error is OperationCanceledException ? ServiceActionState.NotPerformed : ServiceActionState.Failed, observed ?? before, error.Message, knownId ?? record?.Id);
    }
}
