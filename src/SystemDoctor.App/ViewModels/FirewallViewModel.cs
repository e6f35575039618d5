/*
 * Drives a firewall maintenance screen through a FirewallManager: a scan fills Items with native
 * bindings, and Backups holds one page of saved backup records that can be restored or observed.
 * Every operation runs through Run, which refuses to start while busy, replaces the cancellation
 * source and marks the model busy. Busy state, privilege info in access and row selection together
 * decide which commands are enabled. Backup and restore first build a plan, then apply it only
 * after the Confirm callback approves a review text listing the selected rows' details.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.FirewallMaintenance;

namespace SystemDoctor.App.ViewModels;

public sealed class FirewallViewModel:ObservableObject,IDisposable
{readonly FirewallManager service;CancellationTokenSource cancellation=new();bool busy;string status="Scan firewall scope.";FirewallAccess access=new(false,false,"Privilege check pending.");int page;int pages=1;string warnings="";
/// <summary>
/// Cancel is the only command enabled while busy. Restore also needs CreateQualified. Next needs
/// page+1&lt;pages, so with page 0 of 2 it is enabled and with page 1 of 2 it is not.
/// </summary>
public FirewallViewModel(FirewallManager service,string account){this.service=service;OperatorNotice="Approval for “"+account+"” is provided by operator-owned policy. SystemDoctor does not check membership.";ScanCommand=new(ScanAsync,Error,()=>!IsBusy);BackupCommand=new(BackupSelectedAsync,Error,()=>!IsBusy&&access.Administrator&&Items.Any(r=>r.IsSelected&&r.CanSelect));RestoreCommand=new(RestoreSelectedAsync,Error,()=>!IsBusy&&access.Administrator&&access.CreateQualified&&Backups.Any(r=>r.IsSelected));RefreshCommand=new(RefreshAsync,Error,()=>!IsBusy);ObserveCommand=new(ObserveSelectedAsync,Error,()=>!IsBusy&&Backups.Any(r=>r.IsSelected));CancelCommand=new(_=>cancellation.Cancel(),_=>IsBusy);NextCommand=new(()=>MoveAsync(1),Error,()=>!IsBusy&&page+1<pages);PreviousCommand=new(()=>MoveAsync(-1),Error,()=>!IsBusy&&page>0);}
public ObservableCollection<FirewallRow> Items{get;}=new();public ObservableCollection<FirewallRow> Backups{get;}=new();
public string OperatorNotice{get;}
/// <summary>
/// Every command predicate reads IsBusy, so each change re-evaluates all of them.
/// </summary>
public bool CanClean=>false;public bool IsIdle=>!IsBusy;public bool IsBusy{get=>busy;private set{Set(ref busy,value);Raise(nameof(IsIdle));RefreshCommands();}}
public string CapabilityNotice=>access.Message+" Preview requires confirmation; cleanup is unavailable.";
public string Status{get=>status;private set=>Set(ref status,value);}public string PageNotice=>$"Page {page+1}/{pages}.";public string Warnings{get=>warnings;private set=>Set(ref warnings,value);}
public AsyncCommand ScanCommand{get;}public AsyncCommand BackupCommand{get;}public AsyncCommand RestoreCommand{get;}public AsyncCommand RefreshCommand{get;}public AsyncCommand ObserveCommand{get;}public AsyncCommand NextCommand{get;}public AsyncCommand PreviousCommand{get;}public RelayCommand CancelCommand{get;}public Func<FirewallReview,Task<bool>>? Confirm{get;set;}

/// <summary>
/// Each added row re-evaluates the commands when its IsSelected changes, since backup, restore and
/// observe depend on selection.
/// </summary>
void ReplaceRows(ObservableCollection<FirewallRow> rows,IEnumerable<FirewallRow> values){rows.Clear();foreach(var item in values){item.PropertyChanged+=(_,e)=>{if(e.PropertyName==nameof(FirewallRow.IsSelected))RefreshCommands();};rows.Add(item);}RefreshCommands();}
void RefreshCommands(){ScanCommand?.Refresh();BackupCommand?.Refresh();RestoreCommand?.Refresh();RefreshCommand?.Refresh();ObserveCommand?.Refresh();NextCommand?.Refresh();PreviousCommand?.Refresh();CancelCommand?.Refresh();}
/// <summary>
/// Access is re-read first so the command flags match the rows. page and pages are then taken from
/// the service result rather than the requested value.
/// </summary>
async Task LoadAsync()
{access=await Task.Run(service.Access);Raise(nameof(CapabilityNotice));var result=await Task.Run(()=>service.ReadBackups(page,cancellation.Token));page=result.Page;pages=result.Pages;Warnings=string.Join("\n",result.Warnings);ReplaceRows(Backups,result.Records.Select(r=>new FirewallRow(r,service.IsBound(r))));Raise(nameof(PageNotice));RefreshCommands();}
/// <summary>
/// A fresh token source is made for each run so an earlier cancel cannot stop this one. Only
/// cancellation is handled here; other exceptions reach the caller, and finally always clears busy.
/// </summary>
async Task Run(Func<Task> action,string message)
{if(IsBusy)return;cancellation.Dispose();cancellation=new();IsBusy=true;Status=message;try{await action();}catch(OperationCanceledException){Status="Operation cancelled.";}finally{IsBusy=false;}}
public Task RefreshAsync()=>Run(LoadAsync,"Refreshing firewall backups.");
/// <summary>
/// With 5 candidates of which 3 are Supported, the status reads "3 bindings, 2 undecidable".
/// </summary>
public Task ScanAsync()=>Run(async()=>{access=await Task.Run(service.Access);Raise(nameof(CapabilityNotice));var candidates=await service.ScanAsync(cancellation.Token);ReplaceRows(Items,candidates.Select(c=>new FirewallRow(c)));Status=$"Scan complete: {candidates.Count(c=>c.Supported)} bindings, {candidates.Count(c=>!c.Supported)} undecidable.";},"Scanning native firewall.");
/// <summary>
/// Returns with no status change if no selected row has a Candidate or Confirm is unset. After a
/// backup the list reloads from page 0.
/// </summary>
public Task BackupSelectedAsync()=>Run(async()=>{var candidates=Items.Where(r=>r.IsSelected&&r.Candidate!=null).Select(r=>r.Candidate!).ToArray();if(candidates.Length==0||Confirm==null)return;var plan=service.PlanBackup(candidates);if(!await Confirm(new FirewallReview("Confirm firewall backup","Save an unencrypted backup of these bindings?\n\n"+string.Join("\n\n",Items.Where(r=>r.IsSelected).Select(r=>r.Details)))))Status="Backup cancelled.";else{var outcomes=await service.BackupAsync(plan,cancellation.Token);page=0;await LoadAsync();Status=Summary(outcomes);}},"Backing up firewall.");
public Task RestoreSelectedAsync()=>Run(async()=>{var records=Backups.Where(r=>r.IsSelected&&r.Record!=null).Select(r=>r.Record!).ToArray();if(records.Length==0||Confirm==null)return;var plan=service.PlanRestore(records);if(!await Confirm(new FirewallReview("Restore selected bindings","Create these missing native firewall bindings?\n\n"+string.Join("\n\n",Backups.Where(r=>r.IsSelected).Select(r=>r.Details)))))Status="Restore cancelled.";else{var outcomes=await service.RestoreAsync(plan,cancellation.Token);await LoadAsync();Status=Summary(outcomes);}},"Restoring firewall backups.");
/// <summary>
/// Sends the Ids of the selected backup records and reports each outcome.
/// </summary>
public Task ObserveSelectedAsync()=>Run(async()=>{var outcomes=await service.ObserveAsync(Backups.Where(r=>r.IsSelected).Select(r=>r.Record!.Id).ToArray(),cancellation.Token);Status=Summary(outcomes);},"Observing selected bindings.");
/// <summary>
/// Page bounds are kept by the Next and Previous command predicates, not here.
/// </summary>
Task MoveAsync(int delta)=>Run(async()=>{page+=delta;await LoadAsync();},"Loading firewall backups.");
/// <summary>
/// One line per outcome, for example "State: RuleId — Message".
/// </summary>
static string Summary(IReadOnlyList<FirewallOutcome>outcomes)=>string.Join("\n",outcomes.Select(o=>$"{o.State}: {o.RuleId} — {o.Message}"));
public void Error(Exception e){Status="Unavailable: "+e.Message;}
/// <summary>
/// Cancels any running operation before releasing the token source.
/// </summary>
public void Dispose(){cancellation.Cancel();cancellation.Dispose();}}
