/*
 * Drives a recycle bin screen by running a scan, showing the scanned candidates as selectable
 * rows, and building a removal plan from the ticked rows. The plan goes to ConfirmRemove for
 * approval before it is executed. After removal the view shows the outcomes and reloads the first
 * history page. One busy flag gates every command, and each change of that flag or of a row's
 * selection re-evaluates command availability and the selection summary. Each operation starts
 * with a fresh cancellation source, which CancelCommand cancels.
 */
using System.Collections.ObjectModel;
using System.Linq;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.RecycleBin;

namespace SystemDoctor.App.ViewModels;

public sealed class RecycleBinViewModel : ObservableObject, IDisposable{
    private readonly IRecycleBinMaintenance service;
    private readonly Func<IReadOnlyList<string>> exclusions;
    /// <summary>
    /// Readiness check supplied by the caller; scan and remove require it, and removal checks it
    /// again after confirmation and on each exclusions request.
    /// </summary>
    private readonly Func<bool> ready;
    /// <summary>
    /// Replaced by Begin for every operation, so Cancel only reaches the operation currently
    /// running.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Result of the last scan; it is cleared when a new scan starts or a removal finishes, so a
    /// plan can only come from the rows on screen.
    /// </summary>
    private RecycleBinScan? scan;
    private bool busy;
    private int historyPage;
    private int activeTab;
    public int ActiveTab{
        get => activeTab;
        set => Set(ref activeTab,value);
    }
    private int historyPageCount=1;
    private string status="覝謉裡褮詳觨讞裚赉觐裾讲裲赉軜谳襸";
    public ObservableCollection<RecycleBinItemViewModel>Items{get;}=([]);
    public ObservableCollection<RecycleBinOutcome>Results{get;}=([]);
    public ObservableCollection<RecycleBinReport>History{get;}=([]);
    public ObservableCollection<string>HistoryWarnings{get;}=([]);
    public ObservableCollection<string>Warnings{get;}=([]);
    public RecycleBinViewModel(IRecycleBinMaintenance service,Func<IReadOnlyList<string>>exclusions,Func<bool>ready){
        this.service=service;
        this.exclusions=exclusions;
        this.ready=ready;
        ScanCommand=new(ScanAsync,Error,()=>!IsBusy&&ready());
        RemoveCommand=new(RemoveAsync,Error,()=>!IsBusy&&ready()&&scan!=null&&Items.Any(x=>x.IsSelected));
        HistoryCommand=new(ReadHistoryAsync,Error,()=>!IsBusy);
        PreviousHistoryCommand=new(()=>ReadHistoryPageAsync(HistoryPage-1),Error,()=>!IsBusy&&HistoryPage>0);
        // Next is enabled only while a later page exists, e.g. page index 2 with 3 pages gives 3 <
        // 3, which is false.
        NextHistoryCommand=new(()=>ReadHistoryPageAsync(HistoryPage+1),Error,()=>!IsBusy&&HistoryPage+1<HistoryPageCount);
        NoneCommand=new(_=>{foreach(RecycleBinItemViewModel item in Items)item.IsSelected=false;},_=>!IsBusy);
        AllCommand=new(_=>{foreach(RecycleBinItemViewModel item in Items)item.IsSelected=true;},_=>!IsBusy&&ready()&&scan!=null);
        CancelCommand=new(_=>cancellation?.Cancel(),_=>IsBusy);
    }
    public AsyncCommand ScanCommand{get;}
    public AsyncCommand RemoveCommand{get;}
    public AsyncCommand HistoryCommand{get;}
    public AsyncCommand PreviousHistoryCommand{get;}
    public AsyncCommand NextHistoryCommand{get;}
    public RelayCommand NoneCommand{get;}
    public RelayCommand AllCommand{get;}
    public RelayCommand CancelCommand{get;}
    public Func<RecycleBinPlan,Task<bool>>?ConfirmRemove{get;set;}
    public bool IsBusy{
        get=>busy;
        private set{
            // Returns early when the value did not change, so repeated assignments do not refresh
            // every command.
            if(!Set(ref busy,value))return;
            Raise(nameof(IsIdle));
            Refresh();
        }
    }
    public bool IsIdle=>!IsBusy;
    public string Status{get=>status;private set=>Set(ref status,value);}
    public string SelectionSummary{
        get{
            // Shows selected count, selected total size, then total row count.
            return $"{Items.Count(x=>x.IsSelected)} / {ByteSize.Format(Items.Where(x=>x.IsSelected).Sum(x=>x.Bytes))} / {Items.Count}";
        }
    }
    public int HistoryPage{
        get=>historyPage;
        private set{
            if(!Set(ref historyPage,value))return;
            Raise(nameof(HistoryPageSummary));
        }
    }
    public int HistoryPageCount{
        get=>historyPageCount;
        private set{
            if(!Set(ref historyPageCount,value))return;
            Raise(nameof(HistoryPageSummary));
        }
    }
    /// <summary>
    /// The page index is zero-based, so one is added for display.
    /// </summary>
    public string HistoryPageSummary=>$"第{HistoryPage+1}/{HistoryPageCount}页";
    public RecycleBinReport? LastReport{get;private set;}
    private void Refresh(){
        ScanCommand.Refresh();
        RemoveCommand.Refresh();
        HistoryCommand.Refresh();
        PreviousHistoryCommand.Refresh();
        NextHistoryCommand.Refresh();
        NoneCommand.Refresh();
        AllCommand.Refresh();
        CancelCommand.Refresh();
        Raise(nameof(SelectionSummary));
    }
    /// <summary>
    /// Disposes the previous source before replacing it, then sets busy, which refreshes all
    /// command states.
    /// </summary>
    private void Begin(){
        cancellation?.Dispose();
        cancellation=new();
        IsBusy=true;
    }
    public async Task ScanAsync(){
        RequireReady();
        // Guards against direct calls while busy; the command's own predicate already blocks this
        // in the UI.
        if(IsBusy)return;
        Begin();
        ActiveTab=0;
        scan=null;
        Items.Clear();
        Warnings.Clear();
        Results.Clear();
        Status="襂褔西裲詉訝襐覴洨襄覉襎襠";
        try{
            scan=await service.ScanAsync(exclusions(),cancellation!.Token);
            foreach(RecycleBinCandidate item in scan.Items){
                RecycleBinItemViewModel row=new(item);
                // Each row's selection change refreshes RemoveCommand and the summary.
                row.SelectionChanged+=Refresh;
                Items.Add(row);
            }
            foreach(string warning in scan.Warnings)Warnings.Add(warning);
            Status="襬褯褫襝襜襣杋襴讐襮訕襮襍襨";
        }catch(OperationCanceledException){
            Status="欚襧覝纺訹襍襡襄襭襺声觍祩襭";
        }finally{
            IsBusy=false;
        }
    }
    public async Task RemoveAsync(){
        RequireReady();
        if(IsBusy||scan is null||ConfirmRemove is null)return;
        RecycleBinPlan plan=service.Prepare(scan,[.. Items.Where(x=>x.IsSelected).Select(x=>x.Candidate)]);
        // An empty plan returns before Begin, so the busy state and status stay unchanged.
        if(plan.Items.Count==0)return;
        // Busy is set before the confirmation await, so no command can start while the prompt is
        // open.
        Begin();
        try{
            if(!await ConfirmRemove(plan)){
                Status="诰襤襹訑襯矝讆讁褱讲襚襇襬矛襷消";
                return;
            }
            // Readiness may have changed while the prompt was open.
            RequireReady();
            Status="襌襴赇襼襗讚褋袹襌襛襆礃讜襯褋谾襕覔変襗";
            // The exclusions callback re-checks readiness each time the service asks for the
            // exclusions list.
            LastReport=await service.ExecuteAsync(plan,true,()=>{RequireReady();return exclusions();},cancellation!.Token);
            Results.Clear();
            foreach(RecycleBinOutcome outcome in LastReport.Outcomes)Results.Add(outcome);
            // The removed items are no longer valid candidates, so the scan is dropped and the
            // user must rescan.
            scan=null;
            Items.Clear();
            ActiveTab=2;
            Status=$"{LastReport.Outcomes.Count(x=>x.State is RecycleBinOutcomeState.Removed)} / {LastReport.Note}";
            // Uses no token, so the history reload after a removal cannot be cancelled with the
            // Cancel command.
            await LoadHistoryPageAsync(0,CancellationToken.None);
        }finally{IsBusy=false;}
    }
    public Task ReadHistoryAsync()=>ReadHistoryPageAsync(0);
    public async Task ReadHistoryPageAsync(int page){
        if(IsBusy)return;
        Begin();
        try{
            await LoadHistoryPageAsync(page,cancellation!.Token);
            Status="襷裱赉詘詥裚襑覤襤襝褏襖襗襟裮袬詑";
        }finally{IsBusy=false;}
    }
    private async Task LoadHistoryPageAsync(int page,CancellationToken token){
        // Services without paging return their whole history as a single page 0 of 1 with no
        // warnings.
        RecycleBinHistoryPage current=service is IRecycleBinHistoryPaging paging
            ?await paging.ReadHistoryPageAsync(page,token)
            :new(await service.ReadHistoryAsync(token),[],0,1);
        History.Clear();
        HistoryWarnings.Clear();
        foreach(RecycleBinReport report in current.Entries)History.Add(report);
        foreach(string warning in current.Warnings)HistoryWarnings.Add(warning);
        // Paging takes the page and page count from the service result, not from the requested
        // index.
        HistoryPage=current.Page;
        HistoryPageCount=current.PageCount;
        Refresh();
    }
    private void RequireReady(){if(!ready())throw new InvalidOperationException("襜讋诶貕褉襀袍讎袌袥發讇襗襭褼诣诿襣袥赗襞诋襩襧訽变詧");}
    /// <summary>
    /// The error message is appended to a fixed prefix.
    /// </summary>
    private void Error(Exception error){Status="襖襢诹覥讬襤遒赊袳讫襵"+error.Message;}
    /// <summary>
    /// Cancels any running operation before releasing its source.
    /// </summary>
    public void Dispose(){cancellation?.Cancel();cancellation?.Dispose();}
}
