/*
 * Reads and changes catalog-defined settings through a backend, and records each change in a
 * repository so it can be reverted. Review turns requests into a plan that holds only the settings
 * that differ, Apply carries out a plan one change at a time, and Restore reverts one saved
 * record. Apply and Restore take the same lock, so within one engine they never interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SystemDoctor.Core.Tuneup;
public sealed class TuneupEngine
{
    private ITuneupBackend backend;
    private TuneupRepository repository;

    private readonly object gate;

    public TuneupEngine(ITuneupBackend backend, TuneupRepository repository)
    {
        this.backend = backend;
        this.repository = repository;
        gate = new object();
    }

    public IReadOnlyList<TuneupProbe> Analyze()
    {
        // Probes every catalog rule, in catalog order, without changing anything.
        return TuneupCatalog.Rules.Select((TuneupRule r) => backend.Probe(r.Id)).ToArray();
    }

    public TuneupHistoryRead History(CancellationToken token, int page = 0)
    {
        return repository.ReadAll(token, page);
    }

    public TuneupPlan Review(IReadOnlyList<TuneupRequest> requests)
    {
        // Requests must be non-empty, number at most one per catalog rule, and contain no
        // duplicate rule ids; for example, three requests that name only two rules fail here.
        if (requests.Count < 1 || requests.Count > TuneupCatalog.Rules.Count || requests.Select((TuneupRequest r) => r.RuleId).Distinct().Count() != requests.Count)
        {
            throw new IOException(StringTable.Get(134));
        }
        List<TuneupChange> changes = new List<TuneupChange>();
        foreach (TuneupRequest request in requests)
        {
            TuneupCatalog.Validate(request.RuleId, request.Target);
            if (!request.Target.Exists)
            {
                throw new IOException(StringTable.Get(135));
            }
            TuneupProbe probe = backend.Probe(request.RuleId);
            TuneupCatalog.Validate(request.RuleId, probe.Current);
            if (!probe.Writable)
            {
                throw new IOException(probe.Message);
            }
            // A rule already at its target drops out, so two requests where one already matches
            // yield a one-change plan; if none differ, Review throws.
            if (probe.Current != request.Target)
            {
                changes.Add(new TuneupChange(request.RuleId, probe.Current, request.Target));
            }
        }
        if (changes.Count == 0)
        {
            throw new IOException(StringTable.Get(136));
        }
        // The plan carries the backend identity, and Apply checks it so the plan cannot run
        // against a different backend.
        return new TuneupPlan(backend.Identity, DateTime.UtcNow, changes.AsReadOnly());
    }

    public IReadOnlyList<TuneupRecord> Apply(TuneupPlan plan, CancellationToken token)
    {
        lock (gate)
        {
            if (plan.Identity != backend.Identity)
            {
                throw new IOException(StringTable.Get(137));
            }
            List<TuneupRecord> records = new List<TuneupRecord>();
            foreach (TuneupChange change in plan.Changes)
            {
                // Cancellation is checked only between changes, so a change that has already
                // started runs through to its saved record.
                token.ThrowIfCancellationRequested();
                TuneupRecord record = new TuneupRecord(Guid.NewGuid(), 1, backend.Identity, Environment.OSVersion.VersionString, DateTime.UtcNow, change, TuneupState.Prepared, StringTable.Get(138));
                // The setting is probed again at apply time; a setting already at its target,
                // unwritable, or changed since review is reported back but not saved.
                TuneupProbe probe = backend.Probe(change.RuleId);
                if (probe.Current == change.Target)
                {
                    records.Add(record with { Message = StringTable.Get(139) });
                    continue;
                }
                if (!probe.Writable || probe.Current != change.Original)
                {
                    records.Add(record with { Message = probe.Writable ? StringTable.Get(140) : probe.Message });
                    continue;
                }
                // The Prepared record is saved before the write, so a record exists even if the
                // process stops mid-change.
                record = repository.Save(record, false);
                try
                {
                    backend.CompareExchange(change.RuleId, change.Original, change.Target);
                }
                catch (Exception exception)
                {
                    // A write that throws may leave the setting in an unknown state, so the record
                    // is saved as RecoveryRequired with the exception message.
                    records.Add(repository.Save(record with { State = TuneupState.RecoveryRequired, Message = exception.Message }, true));
                    continue;
                }
                // Success is judged by reading the setting back, not by the write call returning.
                bool verified = backend.Probe(change.RuleId).Current == change.Target;
                records.Add(repository.Save(record with
                {
                    State = verified ? TuneupState.Verified : TuneupState.RecoveryRequired,
                    Message = StringTable.Get(verified ? 141 : 142)
                }, true));
            }
            return records.AsReadOnly();
        }
    }

    public TuneupRecord Restore(Guid id, CancellationToken token)
    {
        lock (gate)
        {
            token.ThrowIfCancellationRequested();
            TuneupRecord record;
            using (VerifiedTuneupBackup backup = repository.OpenVerified(id))
            {
                record = backup.Record;
                if (record.Identity != backend.Identity)
                {
                    throw new IOException(StringTable.Get(144));
                }
                // Restoring an already restored record returns it unchanged.
                if (record.State == TuneupState.Restored)
                {
                    return record;
                }
                TuneupProbe probe = backend.Probe(record.Change.RuleId);
                if (!probe.Writable)
                {
                    throw new IOException(probe.Message);
                }
                // If the setting already equals the original, no write is made; if it equals the
                // target, it is swapped back; any other value is a later setting and is left
                // alone.
                if (probe.Current != record.Change.Original)
                {
                    if (probe.Current != record.Change.Target)
                    {
                        throw new IOException("Conflict: a later setting was kept.");
                    }
                    token.ThrowIfCancellationRequested();
                    backend.CompareExchange(record.Change.RuleId, record.Change.Target, record.Change.Original);
                }
                // The setting is read back to confirm the original value is in place before the
                // record is marked Restored.
                if (backend.Probe(record.Change.RuleId).Current != record.Change.Original)
                {
                    throw new IOException(StringTable.Get(145));
                }
            }
            // The backup is disposed before the Restored record is saved.
            return repository.Save(record with
            {
                State = TuneupState.Restored,
                Message = StringTable.Get(146)
            }, true);
        }
    }
}
