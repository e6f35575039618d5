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
        return TuneupCatalog.Rules.Select((TuneupRule r) => backend.Probe(r.Id)).ToArray();
    }

    public TuneupHistoryRead History(CancellationToken token, int page = 0)
    {
        return repository.ReadAll(token, page);
    }

    public TuneupPlan Review(IReadOnlyList<TuneupRequest> requests)
    {
        if (requests.Count < 1 || requests.Count > TuneupCatalog.Rules.Count || requests.Select((TuneupRequest r) => r.RuleId).Distinct().Count() != requests.Count)
        {
            throw new IOException(k.s.z(134));
        }
        List<TuneupChange> list = new List<TuneupChange>();
        foreach (TuneupRequest request in requests)
        {
            TuneupCatalog.Validate(request.RuleId, request.Target);
            if (!request.Target.Exists)
            {
                throw new IOException(k.s.z(135));
            }
            TuneupProbe tuneupProbe = backend.Probe(request.RuleId);
            TuneupCatalog.Validate(request.RuleId, tuneupProbe.Current);
            if (!tuneupProbe.Writable)
            {
                throw new IOException(tuneupProbe.Message);
            }
            if (tuneupProbe.Current != request.Target)
            {
                list.Add(new TuneupChange(request.RuleId, tuneupProbe.Current, request.Target));
            }
        }
        if (list.Count == 0)
        {
            throw new IOException(k.s.z(136));
        }
        return new TuneupPlan(backend.Identity, DateTime.UtcNow, list.AsReadOnly());
    }

    public IReadOnlyList<TuneupRecord> Apply(TuneupPlan plan, CancellationToken token)
    {
        lock (gate)
        {
            if (plan.Identity != backend.Identity)
            {
                throw new IOException(k.s.z(137));
            }
            List<TuneupRecord> list = new List<TuneupRecord>();
            foreach (TuneupChange change in plan.Changes)
            {
                token.ThrowIfCancellationRequested();
                TuneupRecord record = new TuneupRecord(Guid.NewGuid(), 1, backend.Identity, Environment.OSVersion.VersionString, DateTime.UtcNow, change, TuneupState.Prepared, k.s.z(138));
                TuneupProbe tuneupProbe = backend.Probe(change.RuleId);
                if (tuneupProbe.Current == change.Target)
                {
                    list.Add(record with { Message = k.s.z(139) });
                    continue;
                }
                if (!tuneupProbe.Writable || tuneupProbe.Current != change.Original)
                {
                    list.Add(record with { Message = tuneupProbe.Writable ? k.s.z(140) : tuneupProbe.Message });
                    continue;
                }
                record = repository.Save(record, false);
                try
                {
                    backend.CompareExchange(change.RuleId, change.Original, change.Target);
                }
                catch (Exception exception)
                {
                    list.Add(repository.Save(record with { State = TuneupState.RecoveryRequired, Message = exception.Message }, true));
                    continue;
                }
                bool verified = backend.Probe(change.RuleId).Current == change.Target;
                list.Add(repository.Save(record with
                {
                    State = verified ? TuneupState.Verified : TuneupState.RecoveryRequired,
                    Message = k.s.z(verified ? 141 : 142)
                }, true));
            }
            return list.AsReadOnly();
        }
    }

    public TuneupRecord Restore(Guid id, CancellationToken token)
    {
        lock (gate)
        {
            token.ThrowIfCancellationRequested();
            TuneupRecord record;
            using (VerifiedTuneupBackup verifiedTuneupBackup = repository.OpenVerified(id))
            {
                record = verifiedTuneupBackup.Record;
                if (record.Identity != backend.Identity)
                {
                    throw new IOException(k.s.z(144));
                }
                if (record.State == TuneupState.Restored)
                {
                    return record;
                }
                TuneupProbe tuneupProbe = backend.Probe(record.Change.RuleId);
                if (!tuneupProbe.Writable)
                {
                    throw new IOException(tuneupProbe.Message);
                }
                if (tuneupProbe.Current != record.Change.Original)
                {
                    if (tuneupProbe.Current != record.Change.Target)
                    {
                        throw new IOException("Conflict: a later setting was kept.");
                    }
                    token.ThrowIfCancellationRequested();
                    backend.CompareExchange(record.Change.RuleId, record.Change.Target, record.Change.Original);
                }
                if (backend.Probe(record.Change.RuleId).Current != record.Change.Original)
                {
                    throw new IOException(k.s.z(145));
                }
            }
            return repository.Save(record with
            {
                State = TuneupState.Restored,
                Message = k.s.z(146)
            }, true);
        }
    }
}
