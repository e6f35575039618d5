/*
 * Lets a user diagnose a chosen path, run a prepared file action on it, and restore or re-check
 * originals from a paged history. Diagnose, act, restore, check and history loads all run through
 * RunAsync, which marks the model busy, creates a per-operation cancellation source and turns
 * failures into Status text. Changes to busy state, diagnosis, path, new name or selection call
 * RefreshCommands so every command re-evaluates whether it can run. File actions and restores
 * follow the same order: prepare a plan off the UI thread, ask ConfirmReview, execute, forget the
 * plan, then reload history, which also rebuilds SavedOriginals.
 */
namespace SystemDoctor.App.ViewModels;
using System.Collections.ObjectModel;
using SystemDoctor.Core.FileTools;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Windows.FileTools;

public sealed partial class FileAccessViewModel : ObservableObject, IDisposable
{
    private bool advanced;
    private int simpleTab;
    /// <summary>
    /// Not readonly because ChooseRecoveryParent swaps in a new service and disposes the old one.
    /// </summary>
    private FileAccessService service;
    private readonly Func<bool>? openAdmin;
    private bool busy;
    private FileDiagnosis? diagnosis;
    private FileAccessRecord? selectedRecord;
    /// <summary>
    /// Exists only while RunAsync is running an operation; CancelCommand cancels it and RunAsync
    /// disposes and nulls it afterwards.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Zero-based history page; after each load it is overwritten with the service's own page,
    /// which corrects any out-of-range request.
    /// </summary>
    private int page;
    /// <summary>
    /// Builds the simple-mode commands; called at the end of the constructor. BackupMoveCommand
    /// needs only an idle model, a path and a service, so unlike RemoveCommand it does not wait for
    /// a diagnosis.
    /// </summary>
    private void InitializeSimple()
    {
        BackupMoveCommand = new AsyncCommand(()=>ActAsync(FileAction.RemoveToRecovery),Error,()=>IsIdle&&!string.IsNullOrWhiteSpace(SelectedPath)&&service!=null);
        SimpleRenameCommand = new AsyncCommand(()=>ActAsync(FileAction.Rename),Error,()=>CanChange&&!string.IsNullOrWhiteSpace(NewName));
        // SimpleTab is set before RefreshAsync marks the model busy, because the SimpleTab setter
        // ignores changes while busy.
        OpenSavedCommand = new AsyncCommand(async()=>{SimpleTab=2;await RefreshAsync();}, Error,()=>IsIdle);
        ToggleAdvancedCommand=new RelayCommand(_=>IsAdvanced=!IsAdvanced,_=>IsIdle);
    }
    /// <summary>
    /// Ignored while busy so the layout cannot switch mid-operation; IsSimple is raised because it
    /// is derived from this value.
    /// </summary>
    public bool IsAdvanced{get=>advanced;set{if(!IsIdle) return; if(Set(ref advanced,value))Raise(nameof(IsSimple));}}
    public bool IsSimple=>!IsAdvanced;
    public int SimpleTab{get=>simpleTab;set{if(IsIdle)Set(ref simpleTab,value);}}
    /// <summary>
    /// With no service the lifted comparison null &gt; 1 is false, so paging stays hidden.
    /// </summary>
    public bool HasPaging=>service?.HistoryPageCount>1;
    public bool HasDiagnosis=>Diagnosis is not null;
    public bool CanOpenAdministrator=>!IsAdministrator&&openAdmin is not null;
    public AsyncCommand BackupMoveCommand{get;private set;}
    public AsyncCommand SimpleRenameCommand{get;private set;}
    public AsyncCommand OpenSavedCommand{get;private set;}
    public RelayCommand ToggleAdvancedCommand{get;private set;}
    internal static bool Restorable(FileAccessRecord r)=>r.State is FileAccessState.Renamed or FileAccessState.Removed or FileAccessState.Repaired;
    internal static bool NeedsCheck(FileAccessRecord r)=>r.State is FileAccessState.Prepared or FileAccessState.Applying or FileAccessState.Restoring or FileAccessState.RecoveryRequired;
    internal static string ActionName(FileAction action)=>action switch
    {
        FileAction.Rename=>"Rename", FileAction.RemoveToRecovery=>"Move to backup", FileAction.DeleteEmptyFolder=>"Delete forever", _=>"File action"
    };
    /// <summary>
    /// Deleted and Restored map to "Completed", as do the restorable states; the in-progress and
    /// recovery states give "Needs check"; any other state shows as "Protected".
    /// </summary>
    internal static string StateName(FileAccessRecord r)=>r.State is FileAccessState.Deleted or FileAccessState.Restored?"Completed":Restorable(r)?"Completed":NeedsCheck(r)?"Needs check":"Protected";
    public ObservableCollection<SavedFileOriginal> SavedOriginals{get;}=[];
    /// <summary>
    /// Recreates one entry per loaded record with its own restore and check commands, each bound to
    /// that record's Id and enabled only while idle.
    /// </summary>
    private void RebuildSavedOriginals()
    {
        SavedOriginals.Clear();
        foreach(var record in Records)
        {
            // Captured when the list is rebuilt: a record whose prior state had full security,
            // seen by a non-administrator, gets both buttons redirected to opening an
            // administrator instance.
            bool administrator=record.Before.FullSecurity&&!IsAdministrator;
            SavedOriginals.Add(new(record,Path.GetFileName(record.Original),ActionName(record.Action),StateName(record),Restorable(record),NeedsCheck(record),administrator?"Open administrator":"Restore",administrator?"Open administrator":"Check",new(()=>administrator?OpenRecoveryAdministratorAsync():RestoreOriginalAsync(record.Id),Error,()=>IsIdle),new(()=>administrator?OpenRecoveryAdministratorAsync():CheckOriginalAsync(record.Id),Error,()=>IsIdle)));
        }
        Raise(nameof(SavedOriginals));
    }
    /// <summary>
    /// Runs the administrator command directly and returns a completed task so it fits the
    /// AsyncCommand delegate; it does not go through RunAsync.
    /// </summary>
    private Task OpenRecoveryAdministratorAsync()
    {
        OpenAdministratorCommand.Execute(null);
        return Task.CompletedTask;
    }
    private void RefreshSimpleCommands()
    {
        Raise(nameof(SimpleTab));
        BackupMoveCommand?.Refresh();SimpleRenameCommand?.Refresh();OpenSavedCommand?.Refresh();ToggleAdvancedCommand?.Refresh();
        foreach(var record in SavedOriginals){record.RestoreCommand.Refresh();record.CheckCommand.Refresh();}
    }
    /// <summary>
    /// The token is read before the first await, while RunAsync's source still exists. The plan is
    /// forgotten in finally whether the restore is declined, fails or is cancelled; Diagnosis is
    /// cleared because the file has changed.
    /// </summary>
    public Task RestoreOriginalAsync(Guid id)=>RunAsync(async()=>{var token=cancellation!.Token;var plan=await Task.Run(()=>service!.PrepareRestore(id));
        try
        {
            if(!await ConfirmReview(plan)){Status="Restore cancelled.";return;}
            var r=await Task.Run(()=>service!.Restore(plan,token));
            ResultSummary=$"{r.State}: {r.Message}";Status=ResultSummary;Diagnosis=null;
            await LoadHistoryAsync();
        }
        finally{service!.Forget(plan);}
    });
    /// <summary>
    /// Reconciles the record with no confirmation step, then reloads the current history page.
    /// </summary>
    public Task CheckOriginalAsync(Guid id)=>RunAsync(async()=>{var r=await Task.Run(()=>service!.Reconcile(id));ResultSummary=$"{r.State}: {r.Message}";Status=ResultSummary;await LoadHistoryAsync();});
    public ObservableCollection<FileAccessRecord> Records{get;}=[];
    private string selectedPath="";private string newName="";private string status="Choose an item to inspect.";private string resultSummary="";
    /// <summary>
    /// The default answer is false, so until a host supplies a confirmer every action and restore
    /// stops at "cancelled" without executing.
    /// </summary>
    public Func<FileAccessPlan,Task<bool>> ConfirmReview{get;set;}=_=>Task.FromResult(false);
    public FileAccessViewModel(FileAccessService service,Func<bool>? openAdmin=null)
    {this.service=service;this.openAdmin=openAdmin;
        DiagnoseCommand=new(DiagnoseAsync,Error,()=>IsIdle&&!string.IsNullOrWhiteSpace(SelectedPath)&&service!=null);
        RenameCommand=new(()=>ActAsync(FileAction.Rename),Error,()=>CanChange&&!string.IsNullOrWhiteSpace(NewName));
        RemoveCommand=new(()=>ActAsync(FileAction.RemoveToRecovery),Error,()=>CanChange&&Diagnosis.CanDelete);
        DeleteFolderCommand=new(()=>ActAsync(FileAction.DeleteEmptyFolder),Error,()=>CanChange&&Diagnosis.CanDelete&&IsAdministrator&&Diagnosis.Snapshot.IsDirectory);
        ClearReadOnlyCommand=new(()=>ActAsync(FileAction.ClearReadOnly),Error,()=>CanChange&&Diagnosis.CanWriteAttributes&&((FileAttributes)Diagnosis.Snapshot.Attributes&FileAttributes.ReadOnly)==FileAttributes.ReadOnly);
        RepairCommand=new(()=>ActAsync(FileAction.RepairAccess),Error,()=>CanChange&&Diagnosis.CanRepair);
        RepairAttributesCommand=new(()=>ActAsync(FileAction.RepairAttributesAccess),Error,()=>CanChange&&Diagnosis.CanRepairAttributes);
        // Enabled only when another page exists: on page 0 of 3 the test is 1 < 3 and passes, on
        // page 2 it is 3 < 3 and fails.
        NextPageCommand=new(()=>LoadPageAsync(1),Error,()=>IsIdle&&page+1<(service?.HistoryPageCount??1));
        PreviousPageCommand=new(()=>LoadPageAsync(-1),Error,()=>IsIdle&&page>0);
        RefreshCommand=new(RefreshAsync,Error,()=>IsIdle&&service!=null);
        RestoreCommand=new(RestoreAsync,Error,()=>IsIdle&&SelectedRecord!=null);
        ReconcileCommand=new(ReconcileAsync,Error,()=>IsIdle&&SelectedRecord!=null);
        // Enabled only while an operation is running, since only then is there a cancellation
        // source.
        CancelCommand=new(_=>cancellation?.Cancel(),_=>IsBusy);
        OpenAdministratorCommand=new(_=>openAdmin?.Invoke(),_=>IsIdle&&openAdmin!=null);
        InitializeSimple();
    }
    /// <summary>
    /// Ignored while busy so a running operation keeps the path it started with; a new path clears
    /// the diagnosis, which described the old one.
    /// </summary>
    public string SelectedPath{get=>selectedPath;set{if(IsBusy)return;
            if (Set(ref selectedPath, value))
            {
                Diagnosis = null;
                RefreshCommands();
            }
        }}
    public string NewName {get=>newName;set{if(Set(ref newName,value))RefreshCommands();}}
    public string Status{get=>status;private set=>Set(ref status,value);}
    public string ResultSummary{get=>resultSummary;private set=>Set(ref resultSummary,value);}
    public string OperatorNotice=>service is null?"":$"Operator: {Environment.UserDomainName}\\{Environment.UserName}, {(service.IsAdministrator?"administrator":"standard")}";
    public string RecoveryDirectory=>service?.RecoveryDirectory??"";
    public string HistoryNotice=>service?.HistoryNotice??"";
    public string ReadinessNotice=>service?.ReadinessNotice??"";
    public string PageSummary=>$"Page {page+1} of {service?.HistoryPageCount??1}";
    public bool IsAdministrator=>service?.IsAdministrator==true;
    /// <summary>
    /// The recovery folder is built from the normalized parent plus a fixed prefix and the operator
    /// name. The new service is created before the old one is disposed, and page, diagnosis,
    /// records, saved originals and selection are all reset. Calls while busy or with no service
    /// are ignored; a missing parent throws DirectoryNotFoundException.
    /// </summary>
    public void ChooseRecoveryParent(string parent)
    {
        if(IsBusy||service==null)return;
        string directory=Path.Combine(FileAccessPolicy.Normalize(parent),"SystemDoctor-Cocaine-"+service.Operator);
        if(!Directory.Exists(parent))throw new DirectoryNotFoundException("Recovery parent does not exist.");
        var next=service.WithRecoveryDirectory(directory);service.Dispose();service=next;page=0;Diagnosis=null;Records.Clear();SavedOriginals.Clear();SelectedRecord=null;Raise(nameof(RecoveryDirectory));Raise(nameof(Records));Raise(nameof(SavedOriginals));Status="Saved recovery records are now in the selected location.";RefreshCommands();
    }
    /// <summary>
    /// A call made while another operation runs, or with no service, returns at once without
    /// running, so overlapping requests are dropped rather than queued. Cancellation becomes a
    /// status message; other exceptions go to Error.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if(IsBusy||service==null)return;IsBusy=true;cancellation=new();
        try{await operation();}
        catch(OperationCanceledException){Status="Operation cancelled.";}
        catch(Exception e){Error(e);}
        finally{cancellation.Dispose();cancellation=null;IsBusy=false;}
    }
    public bool IsBusy{get=>busy;private set{if(Set(ref busy,value)){Raise(nameof(IsIdle));RefreshCommands();}}}
    public bool IsIdle=>!IsBusy;
    public FileDiagnosis Diagnosis {get=>diagnosis;private set{if(Set(ref diagnosis,value)){Raise(nameof(HasDiagnosis));Raise(nameof(DiagnosisMessage));Raise(nameof(DiagnosticDetails));RefreshCommands();}}}
    /// <summary>
    /// Without a diagnosis, falls back to naming the operator when a service exists.
    /// </summary>
    public string DiagnosticDetails=>Diagnosis?.Details??(service is not null?$"Operator: {service.Operator}.":"");
    public string DiagnosisMessage=>Diagnosis?.Message??"";
    public FileAccessRecord? SelectedRecord {get=>selectedRecord; set{if(Set(ref selectedRecord,value))RefreshCommands();}}
    public AsyncCommand DiagnoseCommand{get;}public AsyncCommand RenameCommand{get;}public AsyncCommand RemoveCommand{get;}public AsyncCommand DeleteFolderCommand{get;}public AsyncCommand ClearReadOnlyCommand{get;}public AsyncCommand RepairCommand{get;}public AsyncCommand RefreshCommand{get;}public AsyncCommand RestoreCommand{get;}public AsyncCommand ReconcileCommand{get;}public RelayCommand CancelCommand{get;}public RelayCommand OpenAdministratorCommand{get;}public AsyncCommand RepairAttributesCommand{get;}public AsyncCommand NextPageCommand{get;}public AsyncCommand PreviousPageCommand{get;}
    public void RefreshReadiness()
    {
        Raise(nameof(OperatorNotice));Raise(nameof(ReadinessNotice));
        RefreshCommands();
    }
    private void RefreshCommands()
    {RefreshSimpleCommands();
        DiagnoseCommand?.Refresh();RenameCommand?.Refresh();RemoveCommand?.Refresh();DeleteFolderCommand?.Refresh();ClearReadOnlyCommand?.Refresh();RepairCommand?.Refresh();RepairAttributesCommand?.Refresh();NextPageCommand?.Refresh();PreviousPageCommand?.Refresh();RefreshCommand?.Refresh();RestoreCommand?.Refresh();ReconcileCommand?.Refresh();CancelCommand?.Refresh();OpenAdministratorCommand?.Refresh();
    }
    public Task DiagnoseAsync()=>RunAsync(async()=>{Diagnosis=await Task.Run(()=>service!.Diagnose(SelectedPath));Status=Diagnosis.Message;});
    public Task RefreshAsync()=>RunAsync(LoadHistoryAsync);
    /// <summary>
    /// Math.Max keeps the page at zero or above, so Previous from page 0 reloads page 0; the upper
    /// bound is left to the service.
    /// </summary>
    private Task LoadPageAsync(int delta)=>RunAsync(async()=>{page=Math.Max(0,page+delta);await LoadHistoryAsync();});
    /// <summary>
    /// Reselects the previously selected record by Id in the new list; if it is not on this page
    /// the selection becomes null. Uses the running operation's token when there is one, otherwise
    /// none.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        var target=SelectedRecord?.Id;
        var items=await Task.Run(()=>service!.History(page,cancellation?.Token??CancellationToken.None));
        page=service!.HistoryPage;
        Records.Clear();foreach(var item in items)Records.Add(item);
        SelectedRecord=Records.FirstOrDefault(r=>r.Id==target);
        RebuildSavedOriginals();
        Raise(nameof(PageSummary));Raise(nameof(HasPaging));Raise(nameof(HistoryNotice));Raise(nameof(Records));RefreshCommands();
    }
    /// <summary>
    /// Path and new name are copied before any await, so edits made while the confirmation is open
    /// do not change the plan. After success the view returns to page 0, and a failed refresh is
    /// appended to the result text instead of replacing it through Error.
    /// </summary>
    public Task ActAsync(FileAction action)=>RunAsync(async()=>{var token=cancellation!.Token;var path=SelectedPath;var leaf=NewName;FileAccessPlan? plan=null;
        try
        {
            plan=await Task.Run(()=>service!.Prepare(path,action,leaf));
            if(!await ConfirmReview(plan))
            {
                Status="Cancelled. Nothing changed.";
                return;
            }
            var r=await Task.Run(()=>service!.Execute(plan,token));
            ResultSummary=$"{r.State}: {r.Message}";Status=ResultSummary;Diagnosis=null;
            try{page=0;await LoadHistoryAsync();}
            catch(Exception e){Status=ResultSummary+" Refresh failed: "+e.Message;}
        }
        finally{if(plan!=null)service!.Forget(plan);}
    });
    /// <summary>
    /// Does nothing without a selection; otherwise restores the selected record through the same
    /// confirmed path as the saved-original buttons.
    /// </summary>
    public Task RestoreAsync()=>SelectedRecord is null?Task.CompletedTask:RestoreOriginalAsync(SelectedRecord.Id);
    public Task ReconcileAsync()=>SelectedRecord is null?Task.CompletedTask:CheckOriginalAsync(SelectedRecord.Id);
    public void Error(Exception e){Status="Error: "+e.Message;}
    /// <summary>
    /// Cancels any running operation and disposes the service; RunAsync's finally still disposes
    /// the cancellation source.
    /// </summary>
    public void Dispose(){cancellation?.Cancel();service?.Dispose();}
}
