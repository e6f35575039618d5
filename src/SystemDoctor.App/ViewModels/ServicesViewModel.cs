/*
 * Drives the services screen by reading installed services through IServiceMaintenance, showing
 * them as a selectable table or as a few simple feature choices, and disabling or restoring them.
 * Each public operation calls Begin to create a fresh cancellation source and set IsBusy, then
 * clears IsBusy in its finally block, so commands stay disabled while one runs. After any change,
 * RefreshAfterOperationAsync rescans and rereads the saved originals, so the lists always come
 * from current state. Disable and restore are gated by the same Writable check, which combines
 * administrator access with the injected ready delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Services;

namespace SystemDoctor.App.ViewModels;

/// <summary>
/// The simple feature view and the advanced table share one scan, one cancellation source and one
/// busy flag; advanced records which of the two views is shown.
/// </summary>
public sealed class ServicesViewModel : ObservableObject,IDisposable{private bool advanced;
    /// <summary>
    /// ready is called on every Writable check, so readiness can change after construction without
    /// rebuilding this object.
    /// </summary>
    private readonly IServiceMaintenance service;private readonly Func<bool> ready,openAdministrator;
    /// <summary>
    /// Replaced by Begin for each operation after disposing the previous one; CancelCommand signals
    /// the current one.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Last scan used for planning; it is null before the first read and while
    /// RefreshAfterOperationAsync rescans, which makes TryPlan return null and keeps DisableCommand
    /// disabled.
    /// </summary>
    private ServiceScan? scan;
    private bool busy,showAll;
    private int activeTab;

    /// <summary>
    /// Ignored while busy, and IsSimple is raised only when Set reports an actual change.
    /// </summary>
    public bool IsAdvanced{get=>advanced;set{if(!IsBusy&&Set(ref advanced,value,nameof(IsAdvanced)))Raise(nameof(IsSimple));}}
    public bool IsSimple=>!IsAdvanced;
    /// <summary>
    /// IsInstalled is set by UpdateFeatureStates from the snapshots matched to each feature.
    /// </summary>
    public IEnumerable<ServiceFeatureChoice> VisibleFeatures{get{return Features.Where(f=>f.IsInstalled);}}
    public AsyncCommand ApplyFeaturesCommand{get;private set;}=null!;
    public RelayCommand ToggleAdvancedCommand{get;private set;}=null!;
    /// <summary>
    /// Three cases: nothing scanned yet, at least one feature can be chosen, or none can.
    /// </summary>
    public string FeatureNotice{get{return scan==null?"Read the installed services first. Hidden items are never changed implicitly.":Features.Any(f=>f.CanChoose)?"Choose only what you actually want. Windows Update can check while this is manual.":"None of the essential features you checked are installed.";}}
    
    private void InitializeSimple(){
        // The Names arrays are matched case-insensitively against service names in
        // UpdateFeatureStates, ApplyFeaturesAsync and RebuildSimpleBackups, so a feature listing
        // three names covers all three services.
        Features.Add(new ServiceFeatureChoice("Phone link","WpnUserService apps","WpnUserService_REPLACE","Phone Link and phone app push notifications.",["WpnUserService"]));
        Features.Add(new ServiceFeatureChoice("Near nearby · nearby share","cbdhsvc (wildcard)","cbdhsvc_REPLACE","Nothing else changes besides the service.",["cbdhsvc"]));
        Features.Add(new ServiceFeatureChoice("Remote Desktop","TermService","TermService","You can use remote desktop.",["TermService"]));
        Features.Add(new ServiceFeatureChoice("Network discovery","Windows Search","fdPHost + SSDPSRV + WSearch","Other apps and file search can still work.",[
            "fdPHost","SSDPSRV","WSearch"]));
        // Handlers are attached before ApplyFeaturesCommand is created on the next line, hence the
        // null-conditional call.
        foreach(var i in Features)i.Changed+=()=>{ApplyFeaturesCommand?.Refresh();};
        ApplyFeaturesCommand=new(ApplyFeaturesAsync,Error,()=>CanMutate&&Features.Any(f=>f.IsSelected));
        ToggleAdvancedCommand=new(_=>IsAdvanced=!IsAdvanced,_=>IsIdle);
    }

    /// <summary>
    /// Each feature receives the snapshots of the Items whose names it lists, plus the current
    /// Writable flag; with no Items, every feature gets an empty array.
    /// </summary>
    private void UpdateFeatureStates(){foreach(var f in Features)f.Update(Items.Where(i=>f.Names.Contains(i.Name,StringComparer.OrdinalIgnoreCase)).Select(i=>i.Snapshot).ToArray(),Writable);Raise(nameof(VisibleFeatures));Raise(nameof(FeatureNotice));}
    private void RefreshSimpleCommands(){ApplyFeaturesCommand?.Refresh();ToggleAdvancedCommand?.Refresh();foreach(var original in SimpleBackups)original.RestoreCommand.Refresh();}
    /// <summary>
    /// Mirrors Backups into SimpleBackups, labelling each with the first feature that lists the
    /// service, else its display name. For example, a TermService backup becomes "Remote Desktop ·
    /// TermService". Each restore command captures its record Id.
    /// </summary>
    private void RebuildSimpleBackups()
    {SimpleBackups.Clear();
        foreach(var record in Backups){var feature=Features.FirstOrDefault(f=>f.Names.Contains(record.Backup.Original.Name,StringComparer.OrdinalIgnoreCase));
            SimpleBackups.Add(new SimpleServiceOriginal(record.Backup,(feature?.Title??record.Backup.Original.DisplayName)+" · "+record.Backup.Original.Name,"Original: "+record.OriginalSettings,record.State,new AsyncCommand(()=>RestoreOriginalAsync(record.Id),Error,()=>CanMutate&&record.CanRestore)));}
    }
    
    /// <summary>
    /// The busy, writable and selection checks run before Begin, so these early returns leave
    /// IsBusy and the cancellation source untouched.
    /// </summary>
    public async Task ApplyFeaturesAsync(){if(IsBusy)return;if(!Writable){Status=IsAdministrator?ReadinessNotice:"Open System Doctor as administrator to change services.";return;}var chosen=Features.Where(f=>f.IsSelected).ToArray();if(chosen.Length==0){Status="Choose at least one feature.";return;}
        Begin("Reading installed services …");var outcomes=new List<ServiceOutcome>();var stopped=false;
        // Rescans instead of reusing scan so each decision rests on the services' current state.
        try{scan=await service.ScanAsync(cancellation!.Token);var exact=new List<string>();
            foreach(var feature in chosen){var snapshots=scan.Services.Where(s=>feature.Names.Contains(s.Name,StringComparer.OrdinalIgnoreCase)).ToArray();
                // All or nothing per feature: if any service is neither already off nor allowed by
                // ServiceSafetyPolicy, every service of that feature is reported Skipped with its
                // own reason. For example, if WSearch is running and blocked, fdPHost and SSDPSRV
                // are skipped too. Otherwise only policy-allowed names go into exact.
                if(snapshots.Any(s=>!ServiceFeatureChoice.AlreadyOff(s)&&!ServiceSafetyPolicy.Evaluate(s).CanDisable))outcomes.AddRange(snapshots.Select(s=>new ServiceOutcome(s.Name,null,ServiceActionState.Skipped,s,ServiceFeatureChoice.AlreadyOff(s)?"Already stopped and disabled.":ServiceSafetyPolicy.Evaluate(s) is {CanDisable:false} d?d.Reason:"Kept as it is: another service of this feature cannot be turned off.",false)));
                else exact.AddRange(snapshots.Where(s=>ServiceSafetyPolicy.Evaluate(s).CanDisable).Select(s=>s.Name));}
            var plan=ServicePlans.CreateDisable(scan,exact,DateTime.UtcNow);
            // Sends one service per DisableAsync call, as a copy of the plan with a new Id, so
            // cancellation or a Failed outcome stops before the next service. Readiness is
            // rechecked before each call, and outcomes of earlier calls are kept.
            foreach(var item in plan.Services){RequireReady();if(cancellation!.IsCancellationRequested){stopped=true;break;}var child=await service.DisableAsync(plan with{Id=Guid.NewGuid(),Services=new[]{item}},cancellation.Token);outcomes.AddRange(child.Outcomes);stopped|=child.Cancelled;if(stopped||child.Outcomes.Any(o=>o.State==ServiceActionState.Failed))break;}
            // The report is set before the rescan so ResultSummary is available to the error
            // messages in RefreshAfterOperationAsync.
            SetReport(new ServiceOperationReport(outcomes,stopped));await RefreshAfterOperationAsync();
            // Replaces the summary status when nothing was skipped or changed at all.
            if(outcomes.Count==0)Status="No selected service still required a change.";
        }catch(OperationCanceledException){SetReport(new ServiceOperationReport(outcomes,true));await RefreshAfterOperationAsync();Status="Cancelled after finishing the current service.";}
        catch(Exception ex){SetReport(new ServiceOperationReport(outcomes,stopped));await RefreshAfterOperationAsync();Error(ex);}
        finally{foreach(var f in Features)f.IsSelected=false;IsBusy=false;}
    }

    /// <summary>
    /// Restores a single saved original by id, without the ConfirmRestore prompt that
    /// RestoreSelectedAsync uses.
    /// </summary>
    public async Task RestoreOriginalAsync(Guid id)
    {if(IsBusy)return;if(!Writable){Status="Open System Doctor as administrator to restore services.";return;}
        Begin("Restoring the saved original …");
        try{var plan=await service.PrepareRestoreAsync([id],cancellation!.Token);
            // Access is checked again after the awaited preparation and before any change is made.
            RequireReady();
            SetReport(await service.RestoreAsync(plan,cancellation.Token));await RefreshAfterOperationAsync();
        }catch(OperationCanceledException){Status="Service restore cancelled before its next change.";}catch(Exception ex){Error(ex);}finally{IsBusy=false;}
    }
    public ObservableCollection<ServiceFeatureChoice> Features{get;}=new();
    public ObservableCollection<SimpleServiceOriginal>SimpleBackups{get;}=new();
    public ObservableCollection<ServiceItemViewModel> Items{get;}=new();
    public ObservableCollection<ServiceBackupViewModel> Backups{get;}=new();
    public ObservableCollection<ServiceResultViewModel> Results{get;}=new();
    private string status="Read the installed services before changing anything.";
    private string scanNotice="Services have not been read yet.";
    private string backupNotice="Saved originals have not been read yet.";

    /// <summary>
    /// Every command's CanExecute reads the shared busy and readiness state, and RefreshCommands
    /// re-evaluates them all. InitializeSimple runs last, after all the commands it refreshes
    /// exist.
    /// </summary>
    public ServicesViewModel(IServiceMaintenance service,Func<bool> ready,Func<bool> openAdministrator,Action openWindowsServices)
    {
        this.service=service;this.ready=ready;this.openAdministrator=openAdministrator;
        RefreshCommand=new(RefreshAsync,Error,()=>!IsBusy&&service!=null);
        // TryPlan builds a full plan on each evaluation; the command is enabled only when that
        // succeeds with at least one service.
        DisableCommand=new(DisableSelectedAsync,Error,()=>CanMutate&&TryPlan()is{Services.Count:>0});
        RestoreCommand=new(RestoreSelectedAsync,Error,()=>CanMutate&&Backups.Any(item=>item.IsSelected&&item.CanRestore));
        RefreshBackupsCommand=new(RefreshBackupsAsync,Error,()=>!IsBusy&&service!=null);
        // Only signals the token; the running operation decides where to stop.
        CancelCommand=new(_=>cancellation?.Cancel(),_=>IsBusy);
        NoneCommand=new(_=>{foreach(var item in Items)item.IsSelected=false;},_=>!IsBusy);
        // Selects only visible items, while NoneCommand clears every item, hidden ones included.
        AllCommand=new(_=>{foreach(var item in VisibleItems)item.IsSelected=true;},_=>CanMutate);
        ExpandAllCommand=new(_=>{foreach(var item in VisibleItems)item.IsExpanded=true;},_=>!IsBusy);
        CollapseAllCommand=new(_=>{foreach(var item in Items)item.IsExpanded=false;},_=>!IsBusy);
        OpenAdministratorCommand=new(_=>OpenAdministrator(),_=>!IsBusy&&!IsAdministrator&&openAdministrator!=null);
        OpenWindowsServicesCommand=new(_=>{try{openWindowsServices();}catch(Exception ex){Error(ex);}},_=>!IsBusy);
        InitializeSimple();
    }

    /// <summary>
    /// Without ShowAllServices, only names accepted by IsOptionalName are shown. Services that can
    /// be disabled come first, then the rest sorted by display name, ignoring case.
    /// </summary>
    public IEnumerable<ServiceItemViewModel>VisibleItems{get{return Items.Where(item=>ShowAllServices||ServiceSafetyPolicy.IsOptionalName(item.Name)).OrderByDescending(item=>item.Decision.CanDisable).ThenBy(item=>item.DisplayName,StringComparer.OrdinalIgnoreCase);}}
    public AsyncCommand RefreshCommand{get;}
    public AsyncCommand DisableCommand{get;}
    public AsyncCommand RestoreCommand{get;}
    public AsyncCommand RefreshBackupsCommand{get;}
    public RelayCommand CancelCommand{get;}
    public RelayCommand NoneCommand{get;}
    public RelayCommand AllCommand{get;}
    public RelayCommand ExpandAllCommand{get;}
    public RelayCommand CollapseAllCommand{get;}
    public RelayCommand OpenAdministratorCommand{get;}
    public RelayCommand OpenWindowsServicesCommand{get;}
    /// <summary>
    /// When either delegate is null, the matching selected-items operation returns without acting.
    /// </summary>
    public Func<ServiceDisablePlan,Task<bool>>? ConfirmDisable{get;set;}
    public Func<ServiceRestorePlan,Task<bool>>? ConfirmRestore{get;set;}
    /// <summary>
    /// A change raises IsIdle and re-evaluates every command, which is how Begin and the finally
    /// blocks enable and disable the UI.
    /// </summary>
    public bool IsBusy{get=>busy;private set{if(Set(ref busy,value,nameof(IsBusy))){Raise(nameof(IsIdle));RefreshCommands();}}}
    public bool IsIdle=>!IsBusy;
    /// <summary>
    /// False when service is null.
    /// </summary>
    public bool IsAdministrator=>service?.CanMutate==true;
    public bool NeedsAdministrator=>!IsAdministrator;
    /// <summary>
    /// Writable needs both administrator access and ready(); CanMutate also requires being idle.
    /// </summary>
    private bool Writable=>IsAdministrator&&ready(); private bool CanMutate=>!IsBusy&&Writable;public bool HasReadinessNotice=>service==null||!ready();
    /// <summary>
    /// Empty when a service exists and ready() is true.
    /// </summary>
    public string ReadinessNotice=>service==null?"Service changes are disabled until the immutable Phoenix VDI root is selected.":ready()?"":"Open System Doctor as administrator to read or change services.";
    public string AccessNotice=>IsAdministrator?"Administrator access is active.":"Service reads, backups, disable, and restore changes require administrator access.";
    /// <summary>
    /// A change deselects items that are no longer visible, so hidden services cannot stay
    /// selected. Turning it on hides nothing, so nothing is deselected.
    /// </summary>
    public bool ShowAllServices{get=>showAll;set{if(!IsBusy&&Set(ref showAll,value,nameof(ShowAllServices))){foreach(var item in Items.Except(VisibleItems))item.IsSelected=false;Raise(nameof(VisibleItems));RefreshSelection();}}}
    public int ActiveTab{get=>activeTab;set=>Set(ref activeTab,value,nameof(ActiveTab));}
    public string Status{get=>status;private set=>Set(ref status,value,nameof(Status));}
    public string ScanNotice{get=>scanNotice;private set=>Set(ref scanNotice,value,nameof(ScanNotice));}
    public bool BackupReadHasWarnings{get;private set;}
    public string BackupNotice{get=>backupNotice;private set=>Set(ref backupNotice,value,nameof(BackupNotice));}
    /// <summary>
    /// These summaries are computed on each read; RefreshSelection raises them.
    /// </summary>
    public string SelectionSummary=>$"{Items.Count(item=>item.IsSelected)} selected of {Items.Count(item=>item.Decision.CanDisable)} allowed, {Items.Count} total";
    public string AvailabilitySummary=>$"{Items.Count(item=>item.Decision.CanDisable)} allowed by User Preferences";
    public string RestoreSelectionSummary=>$"{Backups.Count(item=>item.IsSelected)} original selected";
    public ServiceOperationReport? LastReport{get;private set;}
    public bool HasResults=>LastReport!=null;
    /// <summary>
    /// Counts outcomes by state, with Skipped and NotPerformed counted together. For example, 2
    /// Disabled, 1 Failed and 3 Skipped give "2 stopped, 0 restored, 1 need attention, 3 skipped."
    /// </summary>
    public string ResultSummary=>LastReport==null?"":$"{LastReport.Outcomes.Count(item=>item.State==ServiceActionState.Disabled)} stopped, {LastReport.Outcomes.Count(item=>item.State==ServiceActionState.Restored)} restored, {LastReport.Outcomes.Count(item=>item.State==ServiceActionState.Failed)} need attention, {LastReport.Outcomes.Count(item=>item.State is ServiceActionState.Skipped or ServiceActionState.NotPerformed)} skipped."+(LastReport.Cancelled?" Cancelled after finishing the current service.":"");

    public async Task RefreshAsync()
    {
        if(IsBusy||service==null)return;
        Begin("Reading installed services …");
        // Feature choices are cleared first because they refer to the previous scan.
        try{foreach(var f in Features)f.IsSelected=false;ApplyFeaturesCommand?.Refresh();
            scan=await service.ScanAsync(cancellation!.Token);
            Populate(scan);ScanNotice="The table shows all services automatically. Optional app controls below offer only simpler choices.";
            await ReadBackupsAsync(cancellation.Token);
            Status=$"Read {Items.Count} service(s). {Items.Count(i=>i.Decision.CanDisable)} are yours to stop or can keep checking manually.";
        }catch(OperationCanceledException){Status="Service refresh cancelled.";}catch(Exception ex){Error(ex);}finally{IsBusy=false;}
    }

    /// <summary>
    /// RequireReady throws before the busy check. A null TryPlan means the selection no longer
    /// matches the last scan.
    /// </summary>
    public async Task DisableSelectedAsync()
    {RequireReady();if(IsBusy)return;var plan=TryPlan()??throw new InvalidOperationException("The selected services are not in the last scan. Refresh before changing services.");
        if(plan.Services.Count==0||ConfirmDisable==null)return;
        // Begin runs before the confirmation so every command is disabled while the dialog is
        // open.
        Begin("Waiting for plan confirmation …");
        try{if(!await ConfirmDisable(plan)){Status="Service plan cancelled before any change.";return;}
            // Readiness and cancellation are rechecked because the confirmation await may have
            // lasted a long time.
            RequireReady();cancellation!.Token.ThrowIfCancellationRequested();
            Status="Disabling the reviewed services …";
            SetReport(await service.DisableAsync(plan,cancellation.Token));await RefreshAfterOperationAsync();
        }catch(OperationCanceledException){Status="Service disable cancelled before its next change.";}finally{IsBusy=false;}
    }

    public async Task RestoreSelectedAsync()
    {RequireReady();if(IsBusy)return;var ids=Backups.Where(i=>i.IsSelected&&i.CanRestore).Select(item=>item.Id).ToArray();
        if(ids.Length==0||ConfirmRestore==null)return;
        Begin("Checking the selected originals …");
        try{var plan=await service.PrepareRestoreAsync(ids,cancellation!.Token);
            if(!await ConfirmRestore(plan)){Status="Restore cancelled before changing anything.";return;}
            RequireReady();cancellation!.Token.ThrowIfCancellationRequested();
            Status="Restoring the verified original settings …";
            SetReport(await service.RestoreAsync(plan,cancellation.Token));await RefreshAfterOperationAsync();
        }catch(OperationCanceledException){Status="Service restore cancelled before its next change.";}finally{IsBusy=false;}
    }

    public async Task RefreshBackupsAsync()
    {if(IsBusy||service==null)return;Begin("Reading saved originals …");
        try{await ReadBackupsAsync(cancellation!.Token);Status="Saved originals were read again.";}finally{IsBusy=false;}
    }

    /// <summary>
    /// Backups is cleared first, so it stays empty if the read throws. Each record's
    /// SelectionChanged keeps the summaries and commands current.
    /// </summary>
    private async Task ReadBackupsAsync(CancellationToken token)
    {Backups.Clear();RefreshSelection();
        var read=await service!.ReadBackupsAsync(token);
        foreach(var item in read.Entries){var record=new ServiceBackupViewModel(item,Writable);record.SelectionChanged+=RefreshSelection;Backups.Add(record);}
        RebuildSimpleBackups();BackupReadHasWarnings=read.Warnings.Count>0;
        // When warnings exist, they replace the backup count in the notice.
        BackupNotice=read.Warnings.Count==0?$"{Backups.Count} verified original backup(s). Blocked records are not restorable.":string.Join(" ",read.Warnings);RefreshSelection();
    }

    /// <summary>
    /// Rebuilds Items from the scan, giving each item the current writability and the notice that
    /// explains it, then updates features and summaries.
    /// </summary>
    private void Populate(ServiceScan result)
    {Items.Clear();foreach(var snapshot in result.Services){var item=new ServiceItemViewModel(snapshot,Writable);item.SetWritable(Writable,HasReadinessNotice?ReadinessNotice:AccessNotice);item.SelectionChanged+=RefreshSelection;Items.Add(item);}UpdateFeatureStates();Raise(nameof(VisibleItems));RefreshSelection();}

    /// <summary>
    /// Clears scan and Items first so a stale list cannot feed a plan. The rescan runs without the
    /// token so that a cancel request cannot cut it short. Failures here are appended to the result
    /// summary instead of passed to Error, so the operation report stays visible.
    /// </summary>
    private async Task RefreshAfterOperationAsync(){scan=null;Items.Clear();Raise(nameof(VisibleItems));RefreshSelection();try{scan=await service!.ScanAsync();Populate(scan);ScanNotice="Reviewed action finished. The remaining list came from a fresh scan.";}catch(Exception ex){ScanNotice="Reviewed action finished, but the fresh service list could not be read: "+ex.Message;Status=ResultSummary+" "+ScanNotice;}
        // Backups are reread independently, so a failed rescan does not prevent it.
        try{await ReadBackupsAsync(CancellationToken.None);}catch(Exception ex){BackupNotice="Reviewed action finished, but saved originals could not be read: "+ex.Message;Status=ResultSummary+" "+BackupNotice;}}

    /// <summary>
    /// Rebuilds Results from the outcomes and shows the summary as the status.
    /// </summary>
    private void SetReport(ServiceOperationReport report)
    {LastReport=report;Results.Clear();foreach(var outcome in report.Outcomes)Results.Add(new ServiceResultViewModel(outcome));Raise(nameof(HasResults));Raise(nameof(ResultSummary));Raise(nameof(LastReport));Status=ResultSummary;}
    /// <summary>
    /// Returns null when there is no scan or CreateDisable throws InvalidOperationException; other
    /// exceptions propagate to the caller.
    /// </summary>
    private ServiceDisablePlan? TryPlan(){if(scan==null)return null;try{return ServicePlans.CreateDisable(scan,Items.Where(item=>item.IsSelected).Select(item=>item.Name),DateTime.UtcNow);}catch(InvalidOperationException){return null;}}
    private void OpenAdministrator(){try{Status=openAdministrator()?"Relaunching as administrator …":"Administrator request was cancelled.";}catch(Exception ex){Error(ex);}}
    /// <summary>
    /// A missing service or readiness failure throws InvalidOperationException; a missing
    /// administrator right throws UnauthorizedAccessException.
    /// </summary>
    private void RequireReady(){if(service==null)throw new InvalidOperationException(ReadinessNotice);if(!ready())throw new InvalidOperationException(ReadinessNotice);if(!IsAdministrator)throw new UnauthorizedAccessException(AccessNotice);}
    /// <summary>
    /// Disposes the previous source before creating the next; setting IsBusy disables the commands.
    /// </summary>
    private void Begin(string message){cancellation?.Dispose();cancellation=new CancellationTokenSource();IsBusy=true;Status=message;}
    private void RefreshSelection(){Raise(nameof(SelectionSummary));Raise(nameof(AvailabilitySummary));Raise(nameof(RestoreSelectionSummary));RefreshCommands();}
    private void RefreshCommands(){RefreshSimpleCommands();RefreshCommand.Refresh();DisableCommand.Refresh();RestoreCommand.Refresh();RefreshBackupsCommand.Refresh();CancelCommand.Refresh();NoneCommand.Refresh();AllCommand.Refresh();ExpandAllCommand.Refresh();CollapseAllCommand.Refresh();OpenAdministratorCommand.Refresh();OpenWindowsServicesCommand.Refresh();}
    /// <summary>
    /// Pushes the current writability to items, backups and features, then raises the readiness
    /// properties so bindings update after ready() or administrator state changes.
    /// </summary>
    public void RefreshReadiness(){foreach(var item in Items)item.SetWritable(Writable,HasReadinessNotice?ReadinessNotice:AccessNotice);foreach(var item in Backups)item.SetWritable(Writable);UpdateFeatureStates();foreach(var name in new[]{nameof(HasReadinessNotice),nameof(ReadinessNotice),nameof(AccessNotice),nameof(NeedsAdministrator),nameof(IsAdministrator)})Raise(name);RefreshCommands();}
    public void Error(Exception error)=>Status="The services action stopped safely: "+error.Message;
    /// <summary>
    /// Cancels any running operation before disposing its source.
    /// </summary>
    public void Dispose(){cancellation?.Cancel();cancellation?.Dispose();}
}
