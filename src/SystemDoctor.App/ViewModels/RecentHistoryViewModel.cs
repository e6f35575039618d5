/*
 * Runs a recent-history cleaning screen on top of a registry maintenance service and a
 * file-history store. Scanning, cleaning, restoring, reconciling and paging each go through Begin
 * and End. These create a cancellation source linked to the view model's lifetime and flip IsBusy,
 * which refreshes every command's enabled state. Cleaning removes registry candidates one at a
 * time before it touches file items. Each change reloads the preserved originals and rescans, so
 * the lists follow the stored backups. Disposing cancels the lifetime token and, with it, any
 * linked operation.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Data;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.FileTools;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RecentHistory;
using SystemDoctor.Windows.StartupManagement;

namespace SystemDoctor.App.ViewModels;

public sealed partial class RecentHistoryViewModel:ObservableObject,IDisposable{
 readonly IRegistryMaintenance registry;
 readonly RecentHistoryFiles files;
 readonly Func<IReadOnlyList<string>> exclusions;
 /// <summary>
 /// Cancelled only by Dispose. Reloads after an action use this token directly, so pressing Stop
 /// does not interrupt the refresh that follows.
 /// </summary>
 readonly CancellationTokenSource lifetime=new();
 /// <summary>
 /// Set only between Begin and End; StopCommand cancels it.
 /// </summary>
 CancellationTokenSource? operation;
 RegistryScan? registryScan;
 HistoryFileScan? fileScan;
 bool busy,disposed,includeJump;
 string recoveryNotice="Recovery is checked after scan.";
 string status="Restore removes prior changes.";
 public RecentHistoryViewModel(string data,Func<bool> ready,Func<IReadOnlyList<string>> exclusions):this(new RegistryMaintenanceService(new RecentHistoryRegistryBackend(ready,exclusions),new RegistryBackupRepository(new StartupBackupStorage(Path.Combine(data,"history-backups"),false),false,false),null,true),new RecentHistoryFiles(data,ready,exclusions),exclusions){}
 internal RecentHistoryViewModel(IRegistryMaintenance registry,RecentHistoryFiles files,Func<IReadOnlyList<string>> exclusions){this.registry=registry;this.files=files;this.exclusions=exclusions;
 // The view groups rows by Category, and it stays in sync with Items because it is built from that
 // collection.
 GroupedItems=CollectionViewSource.GetDefaultView(Items);GroupedItems.GroupDescriptions.Add(new PropertyGroupDescription(nameof(HistoryChoice.Category)));
 // Clean is enabled only when at least one row is both selected and selectable.
 ScanCommand=new(ScanAsync,Error,()=>IsIdle);CleanCommand=new(CleanAsync,Error,()=>IsIdle&&Items.Any(i=>i.IsSelected&&i.CanSelect));
 AllCommand=new(_=>{foreach(var i in Items)i.IsSelected=i.CanSelect;},_=>IsIdle);NoneCommand=new(_=>{foreach(var i in Items)i.IsSelected=false;},_=>IsIdle);
 ExpandCommand=new(_=>{foreach(var i in Items)i.IsExpanded=true;},_=>IsIdle);CollapseCommand=new(_=>{foreach(var i in Items)i.IsExpanded=false;},_=>IsIdle);
 // Stop is disabled once cancellation has been requested, so it cannot be pressed twice for the
 // same operation.
 StopCommand=new(_=>operation?.Cancel(),_=>IsBusy&&operation?.IsCancellationRequested==false);
 // With three pages on page 0, Previous is disabled and Next is enabled because 1 < 3; on page 2,
 // Next is disabled because 3 < 3 is false.
 PreviousCommand=new(()=>PageAsync(-1),Error,()=>IsIdle&&this.files.HistoryPage>0);
 NextCommand=new(()=>PageAsync(1),Error,()=>IsIdle&&this.files.HistoryPage+1<this.files.HistoryPageCount);}
 public ObservableCollection<HistoryChoice> Items{get;}=[];
 public ICollectionView GroupedItems{get;}
 public ObservableCollection<HistoryOriginal> RegistryOriginals{get;}=[];
 public ObservableCollection<HistoryOriginal> FileOriginals{get;}=[];
 public AsyncCommand ScanCommand{get;}
 public AsyncCommand CleanCommand{get;}
 public RelayCommand AllCommand{get;}
 public RelayCommand NoneCommand{get;}
 public RelayCommand ExpandCommand{get;}
 public RelayCommand CollapseCommand{get;}
 public RelayCommand StopCommand{get;}
 public AsyncCommand PreviousCommand{get;}
 public AsyncCommand NextCommand{get;}
 /// <summary>
 /// A change of busy state re-evaluates every command and the text bound to the view.
 /// </summary>
 public bool IsBusy{get=>busy;private set{if(Set(ref busy,value)){Raise(nameof(IsIdle));Refresh();}}}
 public bool IsIdle=>!IsBusy&&!disposed;
 /// <summary>
 /// Ignored while busy or disposed. A change makes each item recompute its consent, which can
 /// change which rows are selectable.
 /// </summary>
 public bool IncludeJumpLists{get=>includeJump;set{if(!IsIdle)return;if(Set(ref includeJump,value)){foreach(var i in Items)i.UpdateConsent();Refresh();}}}
 public string Status{get=>status;private set=>Set(ref status,value);}
 /// <summary>
 /// For 5 rows with 3 selectable and 2 of those selected, this reads "2 selected; 3 available; 5
 /// shown".
 /// </summary>
 public string Selection=>$"{Items.Count(i=>i.IsSelected&&i.CanSelect)} selected; {Items.Count(i=>i.CanSelect)} available; {Items.Count} shown";
 public string FileHistoryNotice=>files.HistoryNotice;
 public string RecoveryNotice{get=>recoveryNotice;private set=>Set(ref recoveryNotice,value);}
 void Error(Exception e)=>Status=e.Message;
 void Refresh(){ScanCommand.Refresh();CleanCommand.Refresh();AllCommand.Refresh();NoneCommand.Refresh();ExpandCommand.Refresh();CollapseCommand.Refresh();StopCommand.Refresh();PreviousCommand.Refresh();NextCommand.Refresh();
  foreach(var o in RegistryOriginals)o.RestoreCommand.Refresh();foreach(var o in FileOriginals){o.RestoreCommand.Refresh();o.CheckCommand?.Refresh();}Raise(nameof(Selection));Raise(nameof(FileHistoryNotice));}
 void SelectionChanged(){CleanCommand.Refresh();Raise(nameof(Selection));}
 /// <summary>
 /// For results Restored, Removed, RecoveryRequired and three Skipped, the text is "2 restored or
 /// removed; 1 changed since cleaning; 3 unchanged." followed by the two handled messages and the
 /// first two skipped messages.
 /// </summary>
 internal static string SummarizeFiles(IReadOnlyList<FileAccessResult>result){var handled=result.Where(r=>r.State is FileAccessState.Restored or FileAccessState.Removed or FileAccessState.Renamed or FileAccessState.DeletePending).ToArray();return $"{handled.Length} restored or removed; {result.Count(r=>r.State==FileAccessState.RecoveryRequired)} changed since cleaning; {result.Count-handled.Length-result.Count(r=>r.State==FileAccessState.RecoveryRequired)} unchanged. "+string.Join(" ",handled.Select(r=>r.Message).Concat(result.Where(r=>r.State==FileAccessState.Skipped).Take(2).Select(r=>r.Message)));}
 /// <summary>
 /// End disposes the linked source before clearing IsBusy, so commands re-enabled by the refresh
 /// never see a stale operation.
 /// </summary>
 void Begin(){operation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);IsBusy=true;}void End(){operation?.Dispose();operation=null;IsBusy=false;}
 /// <summary>
 /// Cancellation is reported as "Stopped."; other exceptions pass through after End has run.
 /// </summary>
 public async Task ScanAsync(){if(!IsIdle)return;Begin();Status="Scanning...";try{try{await ReloadOriginals(operation!.Token);await LoadScan(operation!.Token);}catch(OperationCanceledException){Status="Stopped.";}}finally{End();}}
 public async Task CleanAsync(){
  // The selection is copied before work starts. With nothing selected, nothing begins.
  if(!IsIdle)return;HistoryChoice[] selected=Items.Where(i=>i.IsSelected&&i.CanSelect).ToArray();if(selected.Length==0)return;Begin();Status="Removing selected items...";
  try{var warnings=new List<string>();var registryFailed=false;
   var registryCandidates=selected.Select(i=>i.Original).OfType<RegistryCandidate>().ToArray();
   if(registryScan is not null&&registryCandidates.Length>0){
    var plan=RegistryPolicy.Plan(registryScan,registryCandidates.Select(i=>i.UnitId),DateTime.UtcNow);
    var outcomes=new List<RegistryOutcome>();foreach(var candidate in plan.Items){
     // Each planned candidate is removed in its own call, so a failure or an unknown completion
     // stops the loop before the next candidate is attempted.
     var single=plan with{Items=[candidate]};
     var r=await registry.RemoveAsync(single,exclusions(),operation!.Token);outcomes.AddRange(r.Outcomes);
     if(r.Outcomes.Any(o=>o.State==RegistryActionState.Failed||o.CompletionUnknown)){registryFailed=true;break;}
    }
    var incomplete=outcomes.Where(o=>o.State==RegistryActionState.Failed||o.CompletionUnknown).ToArray();
    var removed=outcomes.Count(o=>o.State==RegistryActionState.Removed&&!o.CompletionUnknown);
    var unchanged=outcomes.Where(o=>o.State is not(RegistryActionState.Removed or RegistryActionState.Failed)&&!o.CompletionUnknown).ToArray();
    // The last count is planned minus reported. If 4 items are planned and the second fails with
    // one outcome per call, 2 are counted as not completed.
    warnings.Add($"{incomplete.Length} registry item(s) are incomplete. {removed} registry item(s) removed. {unchanged.Length} registry item(s) unchanged. {plan.Items.Count-outcomes.Count} registry item(s) were not completed.");
    warnings.AddRange(incomplete.Select(o=>o.Message));warnings.AddRange(unchanged.Take(2).Select(o=>o.Message));}
   // Items whose cleaning may remove pins are kept only when jump lists are included.
   var files=selected.Select(i=>i.Original).OfType<HistoryFileItem>().Where(i=>!i.PinsMayBeRemoved||IncludeJumpLists).ToArray();
   // File cleaning runs only when no registry removal failed or ended with unknown completion.
   if(!registryFailed&&fileScan is not null&&files.Length>0){
    warnings.Add(SummarizeFiles(await this.files.CleanAsync(fileScan,files,operation!.Token)));
   }
   if(registryFailed)warnings.Add("File history was skipped because a registry item needs another review.");
   // The reload uses the lifetime token so that it still runs after Stop. On cancellation, only
   // the originals are reloaded, not the scan.
   await ReloadOriginals(lifetime.Token);await LoadScan(lifetime.Token);Status=string.Join(" ",warnings)+" Future activity can create new history.";}catch(OperationCanceledException){await ReloadOriginals(lifetime.Token);Status="Stopped.";}finally{End();}}
 async Task ReloadOriginals(CancellationToken token)
 {
  RegistryBackupRead backups=await registry.ReadBackupsAsync(token);RegistryOriginals.Clear();
  // Only backups whose rule id passes RecentHistoryPolicy.IsRule are listed.
  foreach(var record in backups.Entries.Where(r=>RecentHistoryPolicy.IsRule(r.RuleId)))
  {
   // Each row's restore command captures its own record. Registry rows get no check command.
   RegistryOriginals.Add(new(RecentHistoryPolicy.Label(record.RuleId),record.Original.Address.DisplayPath,record.State.ToString(),record.Message,new(()=>RestoreRegistry(record),Error,()=>IsIdle),null){Id=record.Id,SavedUtc=record.CreatedUtc});
  }
  // Any backup warning replaces the count message entirely.
  RecoveryNotice=backups.Warnings.Count<=0?$"{RegistryOriginals.Count} original(s) preserved for registry recovery.":string.Join(" ",backups.Warnings);
  await LoadFileOriginals(token);Refresh();
 }
 async Task RestoreRegistry(RegistryBackupRecord original)
 {
  if(!IsIdle)return;
  Begin();
  try
  {
   // A single-request restore batch is built with a fresh id and the current UTC time.
   var report=await registry.RestoreAsync(new(Guid.NewGuid(),DateTime.UtcNow,[RegistryRestoreRequest.FromBackup(original)]),operation!.Token);
   await ReloadOriginals(lifetime.Token);await LoadScan(lifetime.Token);
   Status=string.Join(" ",report.Outcomes.Select(o=>o.Message));
  }
  finally{End();}
 }
 async Task LoadFileOriginals(CancellationToken token,int? page=null)
 {
  // The page is read on the thread pool. A null page reloads the current page.
  var load=await Task.Run(() => files.History(page ?? files.HistoryPage,token),token);
  FileOriginals.Clear();
  foreach(var original in load)
  {
   // The id and the restore flag are copied per iteration for the lambdas. Restore is allowed only
   // for Removed entries, while reconcile is always allowed when idle.
   Guid id=original.Id;bool canRestore=original.State==FileAccessState.Removed;
   FileOriginals.Add(new(Path.GetFileName(original.Original),original.Original,original.State.ToString(),original.Message,new(()=>RecoverFile(id,false),Error,()=>IsIdle&&canRestore),new(()=>RecoverFile(id,true),Error,()=>IsIdle)){Id=id,SavedUtc=original.StartedUtc});
  }
  Refresh();
 }
 async Task RecoverFile(Guid id,bool reconcile)
 {
  if(!IsIdle)return;
  Begin();
  try
  {
   // Reconcile and restore use the same reload and status path; only the store call differs.
   var result=reconcile?await files.ReconcileAsync(id,operation!.Token):await files.RestoreAsync(id,operation!.Token);
   await ReloadOriginals(lifetime.Token);await LoadScan(lifetime.Token);Status=result.Message;
  }finally{End();}
 }
 async Task PageAsync(int delta)
 {
  if(!IsIdle)return;
  Begin();
  try
  {
   // The page bounds come from the Previous and Next can-execute checks, not from this method.
   await LoadFileOriginals(operation!.Token,files.HistoryPage+delta);
  }finally{End();}
 }
 /// <summary>
 /// Repeated calls do nothing. Refresh runs after disposed is set, so IsIdle is false and every
 /// command is disabled.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;lifetime.Cancel();files.Dispose();Refresh();}
}
