/*
 * Scans startup entries from a backend, freezes their registry snapshots and issues a ticket for
 * each eligible entry, tied to that scan. Disabling and restoring take one shared semaphore and
 * run on the thread pool, so only one change runs at a time. Both end in Change, which validates
 * the entry, writes or updates a backup record, changes the value, then re-reads it to confirm.
 * The outcome of each change is written back to its backup record.
 */
using System.Text.Json;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Core.StartupManagement;

public sealed class StartupManagementService
{
    private IStartupBackend backend;
    private RegistryBackupRepository backups;
    private readonly SemaphoreSlim mutation=new(1,1);
    /// <summary>
    /// Maps an address id, case-insensitively, to the ticket from the latest scan. Each scan
    /// rebuilds it, so a selection from an older scan no longer matches.
    /// </summary>
    private readonly Dictionary<string,string> issued=new(StringComparer.OrdinalIgnoreCase);
    public StartupManagementService(IStartupBackend backend,RegistryBackupRepository backups){this.backend=backend;this.backups=backups;}
    /// <summary>
    /// The expression parses as (Hive == LocalMachine) == MachineScope, so the hive must be
    /// LocalMachine exactly when the backend is machine-scoped.
    /// </summary>
    private bool InScope(RegistryValueSnapshot original)=>StartupPolicy.IsSupported(original,backend.MachineScope)&&original.Address.Hive==RegistryHiveScope.LocalMachine==backend.MachineScope;
    public async Task<StartupScan> ScanAsync(CancellationToken token=default)
    {var profile=backend.ProfileId;var items=await backend.ScanAsync(token).ConfigureAwait(false);var selected=items.Select(i=>i with{Original=i.Original.Freeze()}).ToArray();
        // Only eligible entries get a ticket, so other entries fail Validate when disabled.
        var scan=new StartupScan(DateTime.UtcNow,profile,selected){Warnings=backend.Warnings.ToArray()};lock(issued){issued.Clear();foreach(var entry in scan.Items.Where(IsEligible))issued[entry.Original.Address.Id]=Ticket(scan,entry.Original);}return scan;}
    /// <summary>
    /// The hash covers the scan time, the profile and the value fingerprint. A rescan or a changed
    /// value therefore gives a different ticket.
    /// </summary>
    private static string Ticket(StartupScan scan,RegistryValueSnapshot original)=>RegistryHash.Of(new{scan.CreatedUtc,scan.ProfileId,original.Fingerprint});
    /// <summary>
    /// Checks run in this order: freshness, profile and scope, then whether the backend can mutate.
    /// A restore skips the ticket and backend checks because it has no scan.
    /// </summary>
    private void Validate(StartupScan scan,RegistryValueSnapshot original,bool restoring)
    {RegistryPolicy.RequireFresh(scan.CreatedUtc,DateTime.UtcNow);if(scan.ProfileId!=backend.ProfileId||!InScope(original))throw new IOException(StringTable.Get(221));if(!backend.CanMutate)throw new IOException(StringTable.Get(222));if(restoring)return;lock(issued)
        if(!issued.TryGetValue(original.Address.Id,out var ticket)||ticket!=Ticket(scan,original))throw new IOException(StringTable.Get(223));if(!backend.Validate(original))throw new IOException(StringTable.Get(224));}
    /// <summary>
    /// Keeps only backups for the current profile and scope. Warning 225 is added when any record
    /// was dropped.
    /// </summary>
    public RegistryBackupRead ReadBackups(CancellationToken token=default){var read=backups.ReadAll(token);var profile=backend.ProfileId;var entries=read.Entries.Where(b=>b.ProfileId==profile&&InScope(b.Original)).ToArray();return new(entries,read.Warnings.Concat(read.Entries.Count==entries.Length?[]:new[]{StringTable.Get(225)}).ToArray());}
    public async Task<IReadOnlyList<RegistryOutcome>> DisableAsync(StartupScan scan,IReadOnlyList<StartupEntry> selected,CancellationToken token=default)
    {var items=selected.Select(i=>i.Original.Freeze()).DistinctBy(i=>i.Address.Id,StringComparer.OrdinalIgnoreCase).ToArray();
        // Ids are de-duplicated first. The loop stops after the first RecoveryRequired outcome,
        // and cancellation between items is thrown out of the task.
        await mutation.WaitAsync(token).ConfigureAwait(false);try{return await Task.Run<IReadOnlyList<RegistryOutcome>>(()=>{var outcomes=new List<RegistryOutcome>();foreach(var original in items){token.ThrowIfCancellationRequested();outcomes.Add(Change(scan,original,null,false,token));if(outcomes[^1].State==RegistryActionState.RecoveryRequired)break;}return outcomes;},token).ConfigureAwait(false);}finally{mutation.Release();}}
    /// <summary>
    /// The synthetic scan is stamped now and carries the record's profile, so it passes the
    /// freshness check. Validate then compares that profile against the backend's.
    /// </summary>
    public async Task<RegistryOutcome> RestoreAsync(Guid id,CancellationToken token=default)
    {await mutation.WaitAsync(token).ConfigureAwait(false);try{return await Task.Run(()=>{var record=backups.Read(id);return Change(new StartupScan(DateTime.UtcNow,record.ProfileId,Array.Empty<StartupEntry>()),record.Original.Freeze(),record,true,token);},token).ConfigureAwait(false);}finally{mutation.Release();}}
    /// <summary>
    /// Disabling requires the live fingerprint to equal the snapshot. Restoring requires the value
    /// to be absent. Failures after a commit attempt become RecoveryRequired.
    /// </summary>
    private RegistryOutcome Change(StartupScan scan,RegistryValueSnapshot original,RegistryBackupRecord? record,bool restoring,CancellationToken token)
    {IStartupSession? session=null;VerifiedRegistryBackup? verified=null;var state=RegistryActionState.Skipped;var message=StringTable.Get(226);var backupUpdateFailed=false;var prior=record?.State;try
    {Validate(scan,original,restoring);using var current=session=backend.Open(original.Address);if(restoring?current.Read()!=null:current.Read()?.Fingerprint!=original.Fingerprint)throw new IOException(restoring?StringTable.Get(228):StringTable.Get(227));
        // The backup is written and its checksum verified before anything is changed.
        record=restoring?backups.Update(record!,RegistryBackupState.Restoring,StringTable.Get(229)):backups.Create(scan.ProfileId,original);verified=backups.OpenVerified(record.Id);if(verified.Record.Checksum!=record.Checksum)throw new IOException(StringTable.Get(230));
        // The callback repeats Validate inside Change. The result is confirmed by re-reading the
        // value.
        current.Change(original,restoring,token,()=>Validate(scan,original,restoring));if(restoring?current.Read()?.Fingerprint!=original.Fingerprint:current.Read()!=null)throw new IOException(StringTable.Get(231));state=restoring?RegistryActionState.Restored:RegistryActionState.Removed;message=restoring?StringTable.Get(233):StringTable.Get(232);
    }
    catch(OperationCanceledException)
    {message=StringTable.Get(234)+(session!=null&&session.CommitAttempted?StringTable.Get(236):StringTable.Get(235));state=session!=null&&session.CommitAttempted?RegistryActionState.RecoveryRequired:RegistryActionState.NotPerformed;
    }
    catch(Exception e)when(RegistryErrors.Expected(e))
    {message=e.Message;state=session!=null&&session.CommitAttempted?RegistryActionState.RecoveryRequired:RegistryActionState.Failed;
    }
    finally{verified?.Dispose();}
    // On a failed restore, the record goes back to its earlier state rather than NotPerformed.
    if(record!=null)try{backups.Update(record,state switch{RegistryActionState.Removed=>RegistryBackupState.Removed,RegistryActionState.Restored=>RegistryBackupState.Restored,RegistryActionState.RecoveryRequired=>RegistryBackupState.RecoveryRequired,_=>restoring?prior??record.State:RegistryBackupState.NotPerformed},message);}
    catch(Exception e)when(RegistryErrors.Expected(e)){backupUpdateFailed=true;message+=StringTable.Get(237)+e.Message;}
    return new(original.Address,record?.Id,state,message,backupUpdateFailed);
    }
    private bool IsEligible(StartupEntry i)=>i.CanDisable&&InScope(i.Original);
}
