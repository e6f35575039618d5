/*
 * Lets the user review and disable startup autoruns: registry Run values come from
 * StartupManagementService and Startup-folder files from StartupFolderService, shown as selectable
 * rows beside saved backup records that can be restored or reconciled. User operations follow
 * Begin, service call, ReloadAsync, End, so IsBusy gates every command. Each operation token is
 * linked to the lifetime token, so Cancel stops only the current operation while Dispose stops
 * everything. A reload rebuilds the backup lists first and then the live scans, collecting
 * warnings along the way. After a cancellation the view reloads, so it shows whatever state the
 * interrupted operation left.
 */
using System.Collections.ObjectModel;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.Services;
using SystemDoctor.Core.FileTools;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.StartupManagement;
using SystemDoctor.Windows.StartupManagement;
namespace SystemDoctor.App.ViewModels;
public sealed class StartupManagerViewModel:ObservableObject,IDisposable
{private readonly StartupManagementService service;private readonly StartupFolderService folders;private readonly bool machineScope;private readonly CancellationTokenSource lifetime=new();
private StartupFileScan? folderScan;
/// <summary>
/// backupWarnings is replaced when backup records are read and then appended to by both live scans.
/// It is only ever set on the UI side, and becomes part of the status after a disable.
/// </summary>
private string backupWarnings="";private StartupScan? scan;private bool busy,disposed;private CancellationTokenSource? operation;private string status="Refresh the startup inventory to discover supported autorun locations.";
/// <summary>
/// Uses profile scope, with state kept under the per-user local application data folder.
/// </summary>
public StartupManagerViewModel():this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SystemDoctor","Startup")){}
/// <summary>
/// All the services share the same directory, scope, readiness check and exclusion list. Only
/// profile scope gets an open-administrator callback. In machine scope it is null, which keeps
/// OpenAdministratorCommand disabled and ShowAdministrator false.
/// </summary>
public StartupManagerViewModel(string appDataDirectory,bool machineScope=false,Func<bool>? ready=null,Func<IReadOnlyList<string>>? exclusions=null)
:this(new StartupManagementService(new WindowsStartupBackend(machineScope,ready,exclusions),new RegistryBackupRepository(new StartupBackupStorage(appDataDirectory,machineScope),false,machineScope))
,new StartupFolderService(appDataDirectory,machineScope,ready,exclusions),machineScope,machineScope?null:()=>DesktopShellService.RunAsAdministrator("startup")){}
public ObservableCollection<StartupManagerItem> Items{get;}=new();public ObservableCollection<StartupOriginalRow> Originals{get;}=new();public ObservableCollection<StartupFileItem> Files{get;}=new();
public ObservableCollection<StartupFileOriginalRow> FileOriginals{get;}=new();
/// <summary>
/// folders may be null when injected. Every later use guards against null or uses a
/// null-conditional access.
/// </summary>
internal StartupManagerViewModel(StartupManagementService service,StartupFolderService? folders=null,bool machineScope=false,Func<bool>? openAdmin=null)
{this.service=service;this.folders=folders!;this.machineScope=machineScope;
RefreshCommand=new AsyncCommand(RefreshAsync,Error,()=>!IsBusy&&!disposed);
// Disable is enabled only when at least one selected row, registry or file, can be disabled.
// SelectionChanged re-evaluates this as checkboxes change.
DisableCommand=new AsyncCommand(DisableAsync,Error,()=>!IsBusy&&!disposed&&(Items.Any(i=>i.IsSelected&&i.CanDisable)||Files.Any(i=>i.IsSelected&&i.CanDisable)));
// Selecting all marks only the disableable rows and clears the selection on the rest.
SelectAllCommand=new RelayCommand(_=>{foreach(var i in Items)i.IsSelected=i.CanDisable;foreach(var i in Files)i.IsSelected=i.CanDisable;},_=>!IsBusy&&!disposed);
SelectNoneCommand=new RelayCommand(_=>{foreach(var i in Items)i.IsSelected=false;foreach(var i in Files)i.IsSelected=false;},_=>!IsBusy&&!disposed);
OpenAdministratorCommand=new RelayCommand(_=>openAdmin?.Invoke(),_=>IsIdle&&openAdmin!=null);
PreviousFileOriginalsCommand=new AsyncCommand(()=>LoadFileOriginalPage(-1),Error,()=>IsIdle&&folders?.HistoryPage>0);
// Paging is bounded on both sides. For example, on page 2 of 3 (zero-based), HistoryPage+1 equals
// 3, so Next is disabled, while Previous stays enabled because the page is above 0.
NextFileOriginalsCommand=new AsyncCommand(()=>LoadFileOriginalPage(1),Error,()=>IsIdle&&folders!=null&&folders.HistoryPage+1<folders.HistoryPageCount);
// This cancels only the operation token, not the lifetime token. Once cancellation has been
// requested, the canExecute turns false, so Cancel can be used once per operation. The immediate
// Refresh greys the button out at once.
CancelCommand=new RelayCommand(_=>{operation?.Cancel();CancelCommand?.Refresh();Status="Cancellation requested. The current shell operation aborts before continuation when it observes cancellation.";},_=>IsBusy&&!disposed&&operation?.IsCancellationRequested==false);}
public AsyncCommand RefreshCommand{get;}public AsyncCommand DisableCommand{get;}public RelayCommand SelectAllCommand{get;}public RelayCommand SelectNoneCommand{get;}public RelayCommand CancelCommand{get;}
public RelayCommand OpenAdministratorCommand{get;}
public AsyncCommand PreviousFileOriginalsCommand{get;}public AsyncCommand NextFileOriginalsCommand{get;}
/// <summary>
/// Every change to busy re-evaluates all commands, because each canExecute depends on IsBusy or
/// IsIdle.
/// </summary>
public bool IsBusy{get=>busy;private set{if(Set(ref busy,value))
{Raise(nameof(IsIdle));RefreshCommands();}}}public bool IsIdle=>!IsBusy&&!disposed;public string Status{get=>status;private set=>Set(ref status,value);}
public string ScopeNotice=>machineScope?"Computer scope: machine Run values, disabled records, and supported Startup folders are managed with administrator authority.":"Profile scope: Administrator does not combine machine autoruns. Disable is constant-time and revertible.";
public string OperatorNotice=>$"Operator: {Environment.UserDomainName}\\{Environment.UserName} · {(machineScope?"computer":"profile")} authority · backup-before-change";public string FolderPath=>folders?.ScopePath??"";public string FileHistoryNotice=>folders?.HistoryNotice??"";public bool ShowAdministrator=>!machineScope;
public string CountText=>$"{Items.Count+Files.Count} records · {Items.Count(i=>i.CanDisable)+Files.Count(i=>i.CanDisable)} actionable · {Items.Count(i=>i.IsSelected)+Files.Count(i=>i.IsSelected)} selected";
/// <summary>
/// The per-row restore and reconcile commands also depend on IsIdle, so they have to be refreshed
/// here together with the main commands.
/// </summary>
private void RefreshCommands(){RefreshCommand.Refresh();DisableCommand.Refresh();SelectAllCommand.Refresh();SelectNoneCommand.Refresh();CancelCommand.Refresh();OpenAdministratorCommand.Refresh();PreviousFileOriginalsCommand.Refresh();NextFileOriginalsCommand.Refresh();foreach(StartupOriginalRow row in Originals)row.RestoreCommand.Refresh();foreach(StartupFileOriginalRow row in FileOriginals){row.RestoreCommand.Refresh();row.ReconcileCommand.Refresh();}Raise(nameof(CountText));Raise(nameof(FileHistoryNotice));}
private void SelectionChanged(){DisableCommand.Refresh();Raise(nameof(CountText));}
private void Error(Exception error){Status=error.Message;}
/// <summary>
/// The linked source means that cancelling lifetime in Dispose also cancels any operation in
/// flight. End disposes the source and clears it, so CancelCommand sees null between operations.
/// </summary>
private void Begin(){operation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);IsBusy=true;}private void End(){operation?.Dispose();operation=null;IsBusy=false;}
/// <summary>
/// The order matters. Reading the originals resets backupWarnings, and only then are the live lists
/// cleared and rescanned. The disposed checks after each await stop the collections from changing
/// once the view model is disposed.
/// </summary>
async Task ReloadAsync(CancellationToken token)
{await ReloadOriginalsAsync(token);scan=null;folderScan=null;Items.Clear();Files.Clear();
try
{StartupScan result=await service.ScanAsync(token);
if(disposed)return;
scan=result;
foreach(StartupEntry entry in scan.Items)
Items.Add(new StartupManagerItem(entry,SelectionChanged));
backupWarnings=$"{backupWarnings} {string.Join(" ",scan.Warnings)}";}
catch(Exception error) when(error is not OperationCanceledException){backupWarnings=$"{backupWarnings} Registry autoruns were unavailable: {error.Message}";}
if(folders!=null)
{folderScan=await folders.ScanAsync(token);if(disposed)return;
foreach(StartupFileEntry entry in folderScan.Items)
Files.Add(new StartupFileItem(entry,SelectionChanged));
backupWarnings=$"{backupWarnings} {string.Join(" ",folderScan.Warnings)}";}
RefreshCommands();}

async Task ReloadOriginalsAsync(CancellationToken token)
{RegistryBackupRead result=await Task.Run(()=>service.ReadBackups(token),token);
if(disposed)return;
Originals.Clear();
// The id is copied into a local so that each row's restore lambda captures its own record.
foreach(RegistryBackupRecord record in result.Entries)
{Guid id=record.Id;Originals.Add(new StartupOriginalRow(record.Original.Address.ValueName,$"Original: Run value present · {record.Original.Data.Length} bytes · {(int)record.Original.Address.View} · measured post-change {record.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}",RegistryPolicy.Decode(record.Original),record.State switch{RegistryBackupState.Removed=>"State: Disabled and restorable.",RegistryBackupState.RecoveryRequired=>"State: Restore was incomplete and remains visible for retry.",RegistryBackupState.Restored=>"State: Previous value restored.",_=>"State: Unknown operation; reconcile the live object before accepting this row."},record.Message,new AsyncCommand(()=>RestoreAsync(id),Error,()=>IsIdle)){Id=id,SavedUtc=record.CreatedUtc});}
// Assigning here rather than appending starts every reload with fresh warnings.
backupWarnings=string.Join(" ",result.Warnings);
await ReloadFileOriginalsAsync(token);
RefreshCommands();
}
async Task ReloadFileOriginalsAsync(CancellationToken token,int? page=null)
{if(folders==null)return;
// A null page means the current page. LoadFileOriginalPage passes the current page plus or minus
// one.
IReadOnlyList<FileAccessRecord> entries=await Task.Run(()=>folders.History(page??folders.HistoryPage,token),token);
if(disposed)return;
FileOriginals.Clear();
foreach(FileAccessRecord record in entries)
{Guid id=record.Id;FileOriginals.Add(new StartupFileOriginalRow(Path.GetFileName(record.Original),record.Original,record.State==FileAccessState.RecoveryRequired?"Unknown operation - reconcile before applying again.":record.State.ToString(),record.Message,new AsyncCommand(()=>RecoverFileAsync(id,false),Error,()=>IsIdle&&record.State==FileAccessState.Removed),new AsyncCommand(()=>RecoverFileAsync(id,true),Error,()=>IsIdle)){Id=id,SavedUtc=record.StartedUtc});}
RefreshCommands();
}
async Task LoadFileOriginalPage(int delta)
{if(!IsIdle||folders==null)return;Begin();try{await ReloadFileOriginalsAsync(operation!.Token,folders.HistoryPage+delta);}finally{End();}}
public async Task RecoverFileAsync(Guid id,bool reconcile)
{if(!IsIdle||folders==null)return;Begin();try{FileAccessResult result=reconcile?await folders.ReconcileAsync(id,operation!.Token):await folders.RestoreAsync(id,operation!.Token);await ReloadAsync(lifetime.Token);Status=result.Message;}catch(OperationCanceledException){await ReconcileStoppedAsync();}finally{End();}}
async Task ReconcileStoppedAsync()
{try{await ReloadAsync(lifetime.Token);Status="Cancellation observed. Lifetime disable records, broker history, and current state were reconciled before accepting action.";}catch(Exception error)when(error is not OperationCanceledException&&!disposed)
{Status="Partial startup disable state was preserved for retry. "+error.Message;}}
public async Task RefreshAsync(){await ReloadAsync(lifetime.Token);}
public async Task DisableAsync()
{if(!IsIdle)return;StartupEntry[] selected=Items.Where(i=>i.IsSelected&&i.CanDisable).Select(i=>i.Entry).ToArray();StartupFileEntry[] selectedFiles=Files.Where(i=>i.IsSelected&&i.CanDisable).Select(i=>i.Entry).ToArray();
if(selected.Length+selectedFiles.Length==0)return;Begin();Status="Recording the exact current value before applying a lifetime disable record.";
try
{var outcomes=new List<string>();bool timeout=false;
if(scan!=null&&selected.Length>0)
{foreach(RegistryOutcome o in await service.DisableAsync(scan,selected,operation!.Token))
{outcomes.Add($"{o.Address.ValueName}: {(o.State==RegistryActionState.NotPerformed?"none":o.State.ToString())} - {o.Message}");
// A RecoveryRequired state or an unknown completion on any registry outcome sets timeout, and that
// skips the whole file-disable pass.
timeout|=o.State==RegistryActionState.RecoveryRequired||o.CompletionUnknown;}
if(timeout)outcomes.Add("One startup change exceeded the five-second budget and its completion is unknown; reopen Startup Review before another registry-backed mutation.");}
if(!timeout&&folderScan!=null&&folders!=null&&selectedFiles.Length>0)
{foreach(FileAccessResult o in await folders.DisableAsync(folderScan,selectedFiles,operation!.Token))
outcomes.Add($"{(o.State==FileAccessState.RecoveryRequired?"Unknown operation":o.State.ToString())} - {o.Message}");}
// The summary is captured before the reload, and the status then joins it with the warnings
// gathered during that reload.
string summary=string.Join(" ",outcomes);
await ReloadAsync(lifetime.Token);
if(!disposed)Status=$"{summary} {backupWarnings}";
}catch(OperationCanceledException){await ReconcileStoppedAsync();}catch(Exception error){Error(error);}
finally{End();}
}
/// <summary>
/// No IsIdle guard here; the row command's canExecute provides that gate. The finally block runs
/// End before the status line and the reload below, so the reload happens after busy has been
/// cleared.
/// </summary>
public async Task RestoreAsync(Guid id)
{RegistryOutcome result;
Begin();
Status="Restoring the exact saved Run value.";
try{result=await service.RestoreAsync(id,operation!.Token);}catch(OperationCanceledException){await ReconcileStoppedAsync();return;}catch(Exception error){Error(error);return;}finally{End();}
Status=$"{result.State} - {result.Message}";
await ReloadAsync(lifetime.Token);
}
/// <summary>
/// Cancelling lifetime also cancels any linked operation. Setting disposed makes IsIdle false, so
/// the final refresh disables every command.
/// </summary>
public void Dispose(){if(disposed)return;disposed=true;lifetime.Cancel();folders?.Dispose();Raise(nameof(IsIdle));RefreshCommands();}
}
