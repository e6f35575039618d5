using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.RecentHistory;

namespace SystemDoctor.App.ViewModels;

public sealed partial class RecentHistoryViewModel{
 /// <summary>
 /// Both scans finish before Items is cleared, so a failed or cancelled scan leaves the previous
 /// list shown.
 /// </summary>
 async Task LoadScan(CancellationToken token){
  registryScan=await registry.ScanAsync(exclusions(),true,token);fileScan=await files.ScanAsync(token);Items.Clear();
  // Only registry items whose rule RecentHistoryPolicy recognises are listed. The null check backs
  // the null-forgiving uses below.
  foreach(var c in registryScan.Items.Where(i=>i.RuleId is not null&&RecentHistoryPolicy.IsRule(i.RuleId)))
   Items.Add(new(RecentHistoryPolicy.Category(c.RuleId!),RecentHistoryPolicy.Label(c.RuleId!),RecentHistoryPolicy.PathFor(c.RuleId!),c.Reason,RegistryRules.Eligible(c),false,c,SelectionChanged,()=>IncludeJumpLists));
  foreach(var f in fileScan.Items)Items.Add(new(Category(f.Category),f.Name,f.Path,f.Notice,f.CanClean,f.PinsMayBeRemoved,f,SelectionChanged,()=>IncludeJumpLists));
  Status=string.Join(" ",registryScan.Warnings.Concat(fileScan.Warnings).Prepend($"{Items.Count(i=>i.CanSelect)} of {Items.Count} item(s) can be cleaned."));Refresh();}
 // For the History page: its originals reloaded, and one restored by its id.
 public Task RefreshOriginalsAsync()=>ReloadOriginals(lifetime.Token);
 /// <summary>
 /// Registry backups are searched first. An id not found among them is treated as a file original
 /// and restored without reconciling.
 /// </summary>
 public async Task RestoreOriginalAsync(Guid id){if((await registry.ReadBackupsAsync(lifetime.Token)).Entries.FirstOrDefault(r=>r.Id==id) is{} record)await RestoreRegistry(record);else await RecoverFile(id,false);}
 static string Category(HistoryFileCategory category)=>category switch{HistoryFileCategory.JumpLists=>"Jump lists",HistoryFileCategory.OfficeRecent=>"Office recent files",_=>"Recent files"};
}
