using SystemDoctor.Core.BrowserCleanup;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Windows.Cleanup;

namespace SystemDoctor.Windows.BrowserCleanup;
public sealed partial class BrowserCleanupService {
    private static readonly string[] ChromiumCaches=["Cache","Code Cache","GPUCache"];
    /// <summary>
    /// With singleProfile the data root is the only profile, shown as "Default". Otherwise each
    /// child folder holding a Preferences file is a profile, sorted so the order is stable. A null
    /// cacheRoot keeps the caches inside each profile.
    /// </summary>
    private void Discover(string browser,string userDataRoot,string? cacheRoot,bool singleProfile,List<BrowserCleanupItem> result){string[] profiles;
        // A storage error while listing gives one blocked item for all profiles instead of failing
        // the whole discovery.
        try{profiles=!Directory.Exists(userDataRoot)?[]:singleProfile?[userDataRoot]:Directory.EnumerateDirectories(userDataRoot).Where(x=>File.Exists(Path.Combine(x,"Preferences"))).Order().ToArray();}catch(Exception e)when(IsStorageError(e)){Blocked(browser,"All profiles",userDataRoot,e,result);return;}
        if(profiles.Length==0){Absent(browser,result);return;}
        foreach(var profile in profiles)Profile(browser,singleProfile?"Default":Path.GetFileName(profile),profile,cacheRoot??profile,ChromiumCaches,result);}
    private void Firefox(List<BrowserCleanupItem> result){var root=Path.Combine(roaming,"Mozilla","Firefox","Profiles");string[] profiles;
        try{profiles=Directory.Exists(root)?Directory.EnumerateDirectories(root).Order().ToArray():[];}catch(Exception e)when(IsStorageError(e)){Blocked("Firefox","All profiles",root,e,result);return;}
        if(profiles.Length==0){Absent("Firefox",result);return;}
        // Firefox keeps its profiles under the roaming folder but keeps their caches under the
        // same profile name in the local folder.
        foreach(var profile in profiles)Profile("Firefox",Path.GetFileName(profile),profile,Path.Combine(local,"Mozilla","Firefox","Profiles",Path.GetFileName(profile)),["cache2"],result);}
    // Cache files are captured (identity and size) now and deleted later only if unchanged; history and cookies come from the record cleaner.
    private void Profile(string browser,string profile,string profileRoot,string cacheBase,string[] cacheFolders,List<BrowserCleanupItem> result){
        try{var captured=new List<CacheFile>();var limited=false;
            foreach(var folder in cacheFolders.Select(x=>Path.Combine(cacheBase,x)).Where(Directory.Exists)){var root=new CleanupRoot(browser+"/"+profile+"/"+Path.GetFileName(folder),"browser-cache",folder);
                // remainingCacheFiles is one budget shared by every profile scanned. Once it
                // reaches zero, the files left over are not captured.
                foreach(var path in files.Enumerate(root,CancellationToken.None)){if(remainingCacheFiles<=0){limited=true;break;}remainingCacheFiles--;captured.Add(new(root,new(root.Id,root.CategoryId,path,files.Capture(root,path))));}}
            var found=records?.Scan(browser,profile,profileRoot)??RecordKinds.Select(kind=>new BrowserCleanupItem(Guid.NewGuid(),browser,profile,kind,BrowserCleanupState.NotFound,"History and cookie cleanup is not available.",profileRoot)).ToArray();
            // A profile with captured files is Ready. One that hit the budget before capturing any
            // file is NotScanned rather than NotFound. Its size is the sum of the captured stamps.
            Add(result,new(Guid.NewGuid(),browser,profile,BrowserDataKind.Cache,captured.Count>0?BrowserCleanupState.Ready:limited?BrowserCleanupState.NotScanned:BrowserCleanupState.NotFound,captured.Count>0?$"{captured.Count:N0} cache files"+(remainingCacheFiles==0?" (scan limit reached)":"")+".":limited?"Not scanned: the cache file scan limit was reached.":"No cache files found.",cacheBase,captured.Count,captured.Sum(x=>x.Candidate.Stamp.Length)),captured);
            foreach(var item in found)Add(result,item);}
        catch(Exception e)when(IsStorageError(e)){Blocked(browser,profile,profileRoot,e,result);}}
    /// <summary>
    /// Native access asks authorize only after the stamp matches, right before marking. Other
    /// implementations are authorized before the call.
    /// </summary>
    private FileRemoval Delete(CacheFile file,Func<bool> authorize)=>files is NativeFileAccess native?native.DeleteUnchanged(file.Root,file.Candidate,authorize):authorize()?files.DeleteUnchanged(file.Root,file.Candidate):new(RemovalState.Failed,"Deletion is no longer authorized.");
}
