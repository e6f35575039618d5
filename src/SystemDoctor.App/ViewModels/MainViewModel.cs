/*
 * Builds the app's main window model: it creates every job page's view model with its services,
 * lists them in a grouped sidebar, and navigates between them with a back stack. Each page
 * registered through Own also joins a job list that drives the shared busy flag, cancellation and
 * disposal. The Overview page reads this PC through the inventory in sequence, and the History
 * page gathers the saved originals of several pages into restore items. The settings (appearance
 * and excluded paths) are written on each change. Until the first successful save, the Ready gate
 * holds the pages back whenever an existing settings file could not be read.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.Services;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.FileTools;
using SystemDoctor.Core.Inventory;
using SystemDoctor.Core.Maintenance;
using SystemDoctor.Core.QuickClean;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Services;
using SystemDoctor.Core.Storage;
using SystemDoctor.Core.Tuneup;
using SystemDoctor.Windows.Cleanup;
using SystemDoctor.Windows.FileTools;
using SystemDoctor.Windows.Maintenance;
using SystemDoctor.Windows.RegistryMaintenance;
using SystemDoctor.Windows.Services;
using SystemDoctor.Windows.Shortcuts;

namespace SystemDoctor.App.ViewModels;

/// <summary>
/// Key identifies a page in the pages dictionary and in the PageLeaving and PageArrived events.
/// Section is the heading the Navigation view groups the item under.
/// </summary>
public sealed record NavigationItem(string Key, string Label, string Glyph, string Section);

public sealed record PerformanceMetric(string Metric, string Current, string Previous);

public sealed record PerformanceProcessRow(string Name, int Pid, string Cpu, string Memory, int Samples);

/// <summary>
/// Pairs an excluded path with its own remove command, built by Row and enabled only while
/// CanEditSettings holds.
/// </summary>
public sealed record ExcludedPathRow(string Path, RelayCommand RemoveCommand);

// The shell: the sidebar's pages, each job page one owned view model and one navigation item; the Overview and
// Settings pages (this model is their DataContext); and the saved settings.
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly ISystemInventory inventory;
    private readonly string settingsPath;
    private readonly ObservableCollection<NavigationItem> items = [];
    /// <summary>
    /// Page view models keyed by NavigationItem.Key. Overview and Settings have no entry, so
    /// CurrentPage is null for them.
    /// </summary>
    private readonly Dictionary<string, object> pages = [];
    /// <summary>
    /// One entry per page registered through Own. The delegates read the page's busy flag and its
    /// cancel command at call time, and Owned is the same page, disposed in Dispose.
    /// </summary>
    private readonly List<(object Page, Func<bool> Busy, Func<ICommand> Cancel, IDisposable Owned)> jobs = [];
    /// <summary>
    /// Only forward navigation pushes here. Back pops without pushing, so repeated Back walks
    /// further into the past.
    /// </summary>
    private readonly Stack<NavigationItem> visited = new();
    private NavigationItem current;
    private string appearance, overviewStatus = "Ready", overviewWarnings = "", settingsStatus = "";
    /// <summary>
    /// Never mutated in place. Each add or remove assigns a new array, so a list already handed out
    /// by Exclusions() does not change under its reader.
    /// </summary>
    private IReadOnlyList<string> exclusions;
    /// <summary>
    /// Replaced on each overview refresh, so cancelling only reaches the latest read.
    /// </summary>
    private CancellationTokenSource? overviewCancellation;
    /// <summary>
    /// settingsReady only ever goes from false to true, in Save.
    /// </summary>
    private bool overviewBusy, settingsReady;

    public MainViewModel(string dataDirectory, AppSettings settings, string settingsPath, ISystemInventory inventory)
    {
        this.inventory = inventory;
        this.settingsPath = settingsPath;
        appearance = AppearanceCatalog.Normalize(settings.Appearance);
        exclusions = settings.Exclusions ?? [];
        // False when a settings file exists but yielded no exclusions list. The gate then stays
        // closed until a save succeeds.
        settingsReady = SettingsReady(settings, settingsPath);
        foreach (var path in exclusions) ExcludedPaths.Add(Row(path));
        // Groups by Section, so items with the same section share one heading even when registered
        // apart. Recent history, Registry and Maintenance join the Clean group started by Quick
        // clean.
        Navigation = new ListCollectionView(items) { GroupDescriptions = { new PropertyGroupDescription(nameof(NavigationItem.Section)) } };
        // Passes remember as false, so going back never pushes onto the stack. The command is
        // enabled only while the stack is non-empty.
        BackCommand = new RelayCommand(_ => Go(visited.Pop(), false), _ => visited.Count > 0);
        // Cancellation is caught inside RefreshOverviewAsync. Any other exception reaches this
        // handler and shows as "Failed: " plus its message.
        RefreshOverviewCommand = new AsyncCommand(RefreshOverviewAsync, e => OverviewStatus = "Failed: " + e.Message, () => !overviewBusy);
        // current starts on Overview, so CurrentKey and Go always have a previous item to work
        // with.
        items.Add(current = new("overview", "Overview", "\uE80F", "Home"));
        // History may refresh only while no registered job is busy. Its cancel action cancels
        // every other job, but not itself. The lambdas read History only when they run, after this
        // assignment.
        History = Own(new("history", "History", "\uE81C", "Home"),
            new RecoveryHubViewModel(RefreshHistoryAsync, BuildHistory, () => !jobs.Any(j => j.Busy()), () => Cancel(History)), p => p.IsBusy, p => p.CancelCommand);
        // Each arrival on the History page reloads it, unless its refresh command is disabled at
        // that moment.
        PageArrived += key => { if (key == "history" && History.RefreshCommand.CanExecute(null)) History.RefreshCommand.Execute(null); };
        var cleanupStore = new LocalDataStore(Path.Combine(dataDirectory, "Cleanup"));
        // A factory: each call builds a new engine over freshly discovered locations but shares
        // one cleanup store. Quick clean and Cleanup both receive this factory.
        Func<CleanupEngine> cleanupEngine = () => new CleanupEngine(KnownCleanupLocations.Discover(), new NativeFileAccess(), new RunningProcessInspector(), cleanupStore);
        var shortcutService = new ShortcutMaintenance(dataDirectory);
        var registryService = new RegistryMaintenanceService(new CurrentUserRegistryBackend(), new RegistryBackupRepository(new RegistryBackupStorage(Path.Combine(dataDirectory, "Registry"))), null, true);
        // Quick clean runs the Registry, Shortcuts and Cleanup pages' own services; afterwards the Overview and History read again.
        QuickClean = Own(new("quickclean", "Quick clean", "\uE945", "Clean"), new QuickCleanViewModel(new QuickCleanEngine(cleanupEngine, registryService, shortcutService, Exclusions, Ready), Ready), p => p.IsBusy, p => p.CancelCommand);
        // Quick clean's completion also refreshes the History page, not just the Overview.
        QuickClean.Completed = _ => { RefreshOverviewCommand.Execute(null); History.RefreshCommand.Execute(null); };
        Cleanup = Own(new("cleanup", "Cleanup", "\uE74D", "Clean"), new CleanupViewModel(KnownCleanupLocations.Categories,
            cleanupEngine, Exclusions, Ready), p => p.IsBusy, p => p.CancelCommand);
        Shortcuts = Own(new("shortcuts", "Shortcuts", "\uE71B", "Clean"), new ShortcutViewModel(shortcutService, Exclusions, Ready), p => p.IsBusy, p => p.CancelCommand);
        Services = Own(new("services", "Services", "\uE912", "Tools"), NewServices(Ready), p => p.IsBusy, p => p.CancelCommand);
        FileTools = Own(new("filetools", "File tools", "\uE8B7", "Tools"), NewFileTools(dataDirectory, Exclusions, Ready), p => p.IsBusy, p => p.CancelCommand);
        StorageDoctor = Own(new("storage", "Storage doctor", "\uEDA2", "Doctors"), new StorageDoctorViewModel(), p => p.IsBusy, p => p.CancelCommand);
        WifiDoctor = Own(new("wifi", "Wi-Fi doctor", "\uE701", "Doctors"), new WifiDoctorViewModel(), p => p.IsBusy, p => p.CancelCommand);
        HealthDoctor = Own(new("health", "Health doctor", "\uE95E", "Doctors"), new HealthDoctorViewModel(), p => p.IsBusy, p => p.CancelCommand);
        // "ProcessorTime" opens Tune-up and any other tool name opens Storage doctor. Setting
        // CurrentItem goes through Go with remember set, so Back returns to this page.
        PerformanceDoctor = Own(new("performance", "Performance doctor", "\uE9D9", "Doctors"), new PerformanceDoctorViewModel { OpenTool = tool => CurrentItem = items.First(i => i.Key == (tool == "ProcessorTime" ? "tuneup" : "storage")) }, p => p.IsBusy, p => p.CancelCommand);
        // This page cancels through its StopCommand rather than a CancelCommand.
        RecentHistory = Own(new("recent", "Recent history", "\uE823", "Clean"), new RecentHistoryViewModel(dataDirectory, Ready, Exclusions), p => p.IsBusy, p => p.StopCommand);
        Registry = Own(new("registry", "Registry", "\uE943", "Clean"), new RegistryViewModel(registryService, Exclusions), p => p.IsBusy, p => p.CancelCommand);
        // The user-cache scope always reports ready to scan and writes its own history under
        // Maintenance/User. It reads the system history read-only, and its elevation request opens
        // the "maintenance" admin window.
        Maintenance = Own(new("maintenance", "Maintenance", "\uE90F", "Clean"), new MaintenanceViewModel(new MaintenanceService(MaintenanceScope.UserCaches, KnownCleanupLocations.Maintenance(MaintenanceScope.UserCaches),
            new NativeFileAccess(), new RunningProcessInspector(), new MaintenanceHistory(new MaintenanceStorage(Path.Combine(dataDirectory, "Maintenance", "User"), false), Environment.UserName), new ExplorerShellController(),
            () => new MaintenanceAccess(true, true, MaintenanceText.Describe(MaintenanceAccessReason.ReadyToScan))), Ready, Exclusions, () => DesktopShellService.RunAsAdministrator("maintenance"),
            ct => SystemMaintenanceHistory(dataDirectory, true).ReadAsync(ct)), p => p.IsBusy, p => p.CancelCommand);
        Startup = Own(new("startup", "Startup", "\uE7B5", "Tools"), new StartupManagerViewModel(Path.Combine(dataDirectory, "Startup"), false, Ready, Exclusions), p => p.IsBusy, p => p.CancelCommand);
        // Tune-up needs both the settings gate and an elevated process.
        Tuneup = Own(new("tuneup", "Tune-up", "\uEC4A", "Tools"), new TuneupViewModel(dataDirectory, () => Ready() && WindowsServiceBackend.IsAdministrator), p => p.IsBusy, p => p.CancelCommand);
        items.Add(new("settings", "Settings", "\uE713", "App"));
        // Starts the first overview read without awaiting it. Its result and busy state arrive
        // through property notifications.
        RefreshOverviewCommand.Execute(null);
    }

    public RecoveryHubViewModel History { get; }
    public QuickCleanViewModel QuickClean { get; }
    public CleanupViewModel Cleanup { get; }
    public ShortcutViewModel Shortcuts { get; }
    public ServicesViewModel Services { get; }
    public FileAccessViewModel FileTools { get; }
    public StorageDoctorViewModel StorageDoctor { get; }
    public WifiDoctorViewModel WifiDoctor { get; }
    public HealthDoctorViewModel HealthDoctor { get; }
    public PerformanceDoctorViewModel PerformanceDoctor { get; }
    public RecentHistoryViewModel RecentHistory { get; }
    public RegistryViewModel Registry { get; }
    public MaintenanceViewModel Maintenance { get; }
    public StartupManagerViewModel Startup { get; }
    public TuneupViewModel Tuneup { get; }

    // The pages' view models the admin windows also open (App.xaml.cs): the same services, relaunching elevated into them.
    public static ServicesViewModel NewServices(Func<bool> ready) => new(new ServiceMaintenanceService(new WindowsServiceBackend(),
        new ServiceBackupRepository(new ServiceBackupStorage())), ready, () => DesktopShellService.RunAsAdministrator("services"), DesktopShellService.OpenWindowsServices);
    public static FileAccessViewModel NewFileTools(string dataDirectory, Func<IReadOnlyList<string>> exclusions, Func<bool> ready)
    {
        // The service receives the Windows folder, both Program Files folders, the app's own
        // folder and the data directory as its fixed list, alongside the exclusions and the Ready
        // gate.
        var tools = new FileAccessViewModel(new FileAccessService(Path.Combine(dataDirectory, "FileTools"), exclusions, ready, [Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), AppContext.BaseDirectory, dataDirectory]),
            () => DesktopShellService.RunAsAdministrator("filetools"));
        tools.RefreshCommand.Execute(null); // the saved originals fill in
        return tools;
    }

    // System maintenance (the "maintenance" admin window) writes its history elevated; the page only reads it.
    public static MaintenanceViewModel NewSystemMaintenance(string dataDirectory) => new(new MaintenanceService(MaintenanceScope.SystemCleanup,
        KnownCleanupLocations.Maintenance(MaintenanceScope.SystemCleanup), new NativeFileAccess(), new RunningProcessInspector(), SystemMaintenanceHistory(dataDirectory, false), null,
        () => WindowsServiceBackend.IsAdministrator ? new(true, true, MaintenanceText.Describe(MaintenanceAccessReason.ReadyToScan)) : new(false, false, MaintenanceText.Describe(MaintenanceAccessReason.AdministratorRequired))));
    /// <summary>
    /// The user Maintenance page passes readOnly as true and the admin window passes false. Both
    /// point at the same Maintenance/System folder.
    /// </summary>
    private static MaintenanceHistory SystemMaintenanceHistory(string dataDirectory, bool readOnly) =>
        new(new MaintenanceStorage(Path.Combine(dataDirectory, "Maintenance", "System"), readOnly), Environment.UserName);

    // Every job changes nothing while the saved exclusions are unknown: a settings file that exists but could not be
    // read (it reads as the defaults, which carry no exclusions list), until the settings are saved again.
    public static bool SettingsReady(AppSettings settings, string settingsPath) => settings.Exclusions is not null || !File.Exists(settingsPath);
    /// <summary>
    /// Pages hold this as a delegate and read the field on every call, so they see the gate open
    /// after the first successful Save.
    /// </summary>
    public bool Ready() => settingsReady;

    public ICollectionView Navigation { get; }
    /// <summary>
    /// Null, which a list clears its selection with, is ignored, and so is reselecting the current
    /// item. Either would otherwise push a useless back entry.
    /// </summary>
    public NavigationItem CurrentItem { get => current; set { if (value is not null && value != current) Go(value, true); } }
    public string CurrentKey => current.Key;
    public object? CurrentPage => pages.GetValueOrDefault(current.Key);
    public RelayCommand BackCommand { get; }
    public event Action<string>? PageLeaving;
    public event Action<string>? PageArrived;

    public string Version => "v" + typeof(MainViewModel).Assembly.GetName().Version;

    /// <summary>
    /// True while the overview read or any registered page is busy. Settings editing, exclusion
    /// removal and the overview command all key off it.
    /// </summary>
    public bool IsOperationBusy => overviewBusy || jobs.Any(j => j.Busy());
    public bool CanEditSettings => !IsOperationBusy;

    // What every job page leaves alone.
    public IReadOnlyList<string> Exclusions() => exclusions;
    public ObservableCollection<ExcludedPathRow> ExcludedPaths { get; } = [];
    public IReadOnlyList<string> Appearances => AppearanceCatalog.All;
    public string Appearance
    {
        get => appearance;
        set
        {
            // The change is ignored while any job runs. The theme is applied before the field
            // changes, so if Apply throws, the stored value and the file stay as they were.
            if (!CanEditSettings || value is null || value == appearance) return;
            ThemeManager.Apply(value);
            appearance = value;
            Raise(nameof(Appearance));
            Save();
        }
    }
    public string SettingsStatus { get => settingsStatus; private set => Set(ref settingsStatus, value); }

    public SystemOverview? Overview { get; private set; }
    public string MemoryText => Overview is { } o ? $"{ByteSize.Format(o.MemoryAvailable)} free of {ByteSize.Format(o.MemoryTotal)}" : "";
    public string DriveText => Overview is { } o ? $"{o.DriveName} {ByteSize.Format(o.DriveFree)} free of {ByteSize.Format(o.DriveTotal)}" : "";
    /// <summary>
    /// A null CpuPercent reads "Not measured". N0 rounds, so 37.6 shows as "38 % busy".
    /// </summary>
    public string CpuText => Overview?.CpuPercent is { } cpu ? $"{cpu:N0} % busy" : "Not measured";
    public IReadOnlyList<StartupEntry> StartupEntries { get; private set; } = [];
    public IReadOnlyList<ServiceEntry> ServiceEntries { get; private set; } = [];
    public IReadOnlyList<RegistryFinding> RegistryFindings { get; private set; } = [];
    public IReadOnlyList<ShortcutFinding> ShortcutFindings { get; private set; } = [];
    public string OverviewWarnings { get => overviewWarnings; private set => Set(ref overviewWarnings, value); }
    public string OverviewStatus { get => overviewStatus; private set => Set(ref overviewStatus, value); }
    public AsyncCommand RefreshOverviewCommand { get; }

    /// <summary>
    /// Registers a page in four places: the sidebar (in call order), the page dictionary, the job
    /// list, and an IsBusy listener. The page is returned so the constructor can keep it in a
    /// property.
    /// </summary>
    private T Own<T>(NavigationItem item, T page, Func<T, bool> busy, Func<T, ICommand> cancel) where T : ObservableObject, IDisposable
    {
        items.Add(item);
        pages[item.Key] = page;
        jobs.Add((page, () => busy(page), () => cancel(page), page));
        page.PropertyChanged += (_, e) => { if (e.PropertyName == "IsBusy") BusyChanged(); };
        return page;
    }

    private void Go(NavigationItem item, bool remember)
    {
        // Leaving fires with the old key before current changes. Arriving fires after every
        // notification, so handlers such as the History reload see the new page already selected.
        PageLeaving?.Invoke(current.Key);
        if (remember) visited.Push(current);
        current = item;
        Raise(nameof(CurrentItem)); Raise(nameof(CurrentKey)); Raise(nameof(CurrentPage));
        BackCommand.Refresh();
        PageArrived?.Invoke(item.Key);
    }

    /// <summary>
    /// Re-evaluates everything gated on busy: the settings flags, each exclusion row's remove
    /// command, the overview command and History's commands. It must run on every busy change, or
    /// those would stay stale.
    /// </summary>
    private void BusyChanged()
    {
        Raise(nameof(IsOperationBusy)); Raise(nameof(CanEditSettings));
        foreach (var row in ExcludedPaths) row.RemoveCommand.Refresh();
        RefreshOverviewCommand.Refresh();
        History.RefreshCommands();
    }

    // The children's saved originals and their restore actions.
    private async Task<IReadOnlyList<string>> RefreshHistoryAsync(CancellationToken token)
    {
        var warnings = new List<string>();
        async Task Reload(string page, Func<Task> reload, Func<string> warning)
        {
            token.ThrowIfCancellationRequested();
            try { await reload(); if (warning() is { Length: > 0 } text) warnings.Add(page + ": " + text); }
            catch (Exception e) when (e is not OperationCanceledException) { warnings.Add(page + ": " + e.Message); }
        }
        await Reload("Services", Services.RefreshBackupsAsync, () => Services.BackupReadHasWarnings ? Services.BackupNotice : "");
        await Reload("Shortcuts", Shortcuts.RefreshBackupsAsync, () => Shortcuts.BackupReadHasWarnings ? Shortcuts.BackupNotice : "");
        await Reload("File tools", FileTools.RefreshAsync, () => FileTools.HistoryNotice);
        // Registry's notice counts as a warning unless it is exactly the plain count. With 3
        // backups, "3 registry backups." yields no warning.
        await Reload("Registry", Registry.RefreshBackupsAsync, () => Registry.BackupNotice == $"{Registry.Backups.Count} registry backups." ? "" : Registry.BackupNotice);
        await Reload("Recent history", RecentHistory.RefreshOriginalsAsync, () => RecentHistory.FileHistoryNotice);
        await Reload("Startup", Startup.RefreshAsync, () => "");
        await Reload("Tune-up", Tuneup.RefreshOriginalsAsync, () => Tuneup.OriginalReadHasWarnings ? Tuneup.HistoryNotice : "");
        return warnings;
    }

    /// <summary>
    /// Each item id is prefixed with its page name, so equal ids from different pages stay
    /// distinct. Each restore action returns that page's Status text afterwards.
    /// </summary>
    private IEnumerable<RecoveryHubItem> BuildHistory() =>
    [
        .. Services.Backups.Select(b => new RecoveryHubItem("services:" + b.Id, "Other", b.Name, b.OriginalSettings, b.State, b.CreatedUtc, "Restore", b.CanRestore,
            async () => { await Services.RestoreOriginalAsync(b.Id); return Services.Status; })),
        .. Shortcuts.Backups.Select(b => new RecoveryHubItem("shortcuts:" + b.Id, "Recently deleted", Path.GetFileName(b.Path), b.Path, b.State, b.CreatedUtc, "Restore", b.CanRestore,
            async () => { await Shortcuts.RestoreOriginalAsync(b.Id); return Shortcuts.Status; })),
        .. FileTools.SavedOriginals.Select(o => new RecoveryHubItem("filetools:" + o.Record.Id, o.Record.Action == FileAction.RemoveToRecovery ? "Quarantine" : "Other",
            o.Name, o.Record.Original, o.State, o.Record.StartedUtc, "Restore", o.CanRestore, async () => { await FileTools.RestoreOriginalAsync(o.Record.Id); return FileTools.Status; })),
        .. Registry.Backups.Select(b => new RecoveryHubItem("registry:" + b.Id, "Registry entries", b.Name, b.Path, b.State, b.CreatedUtc, "Restore", b.CanSelect, async () =>
        {
            foreach (var other in Registry.Backups) other.IsSelected = other == b; // the Registry page restores its selected backups, after its review
            await Registry.RestoreSelectedAsync();
            return Registry.Status;
        })),
        .. RecentHistory.RegistryOriginals.Concat(RecentHistory.FileOriginals).Select(o => new RecoveryHubItem("recent:" + o.Id, RecentHistory.RegistryOriginals.Contains(o) ? "Registry entries" : "Quarantine", o.Name, o.Location, o.State, o.SavedUtc, "Restore",
            o.RestoreCommand.CanExecute(null), async () => { await RecentHistory.RestoreOriginalAsync(o.Id); return RecentHistory.Status; })),
        .. Startup.Originals.Select(o => new RecoveryHubItem("startup:" + o.Id, "Other", o.Name, o.Command, o.State, o.SavedUtc, "Restore", o.State != "State: Previous value restored.",
            async () => { await Startup.RestoreAsync(o.Id); return Startup.Status; })),
        .. Startup.FileOriginals.Select(o => new RecoveryHubItem("startup-file:" + o.Id, "Quarantine", o.Name, o.Original, o.State, o.SavedUtc, "Restore", o.RestoreCommand.CanExecute(null),
            async () => { await Startup.RecoverFileAsync(o.Id, false); return Startup.Status; })),
        .. Tuneup.SimpleHistory.Select(o => new RecoveryHubItem("tuneup:" + o.Record.Id, "Other", o.Name, o.Original, o.State, o.Record.CreatedUtc, "Restore", o.Record.State != TuneupState.Restored,
            async () => { await Tuneup.RestoreOriginalAsync(o.Record.Id); return Tuneup.Status; })),
    ];

    private async Task RefreshOverviewAsync()
    {
        // The previous source is disposed, not cancelled, before a new one replaces it. The
        // command cannot start again while overviewBusy is true.
        overviewCancellation?.Dispose();
        overviewCancellation = new();
        var token = overviewCancellation.Token;
        overviewBusy = true; BusyChanged();
        OverviewStatus = "Reading this PC...";
        try
        {
            // Overview is set after the first read, but the four lists are assigned together only
            // after all four reads finish. A cancelled or failed read keeps the previous lists.
            Overview = await inventory.ReadOverviewAsync(token);
            var startup = await inventory.ReadStartupAsync(token);
            var services = await inventory.ReadServicesAsync(token);
            var registry = await inventory.ReadRegistryAsync(token);
            var shortcuts = await inventory.ReadShortcutsAsync(token);
            (StartupEntries, ServiceEntries, RegistryFindings, ShortcutFindings) = (startup.Items, services.Items, registry.Items, shortcuts.Items);
            foreach (var name in new[] { nameof(Overview), nameof(MemoryText), nameof(DriveText), nameof(CpuText), nameof(StartupEntries), nameof(ServiceEntries), nameof(RegistryFindings), nameof(ShortcutFindings) }) Raise(name);
            // Joins the warnings of the four reads, in that order, one per line. An empty result
            // clears the earlier text.
            OverviewWarnings = string.Join(Environment.NewLine, [.. startup.Warnings, .. services.Warnings, .. registry.Warnings, .. shortcuts.Warnings]);
            OverviewStatus = "Ready";
        }
        catch (OperationCanceledException) { OverviewStatus = "Cancelled"; }
        finally { overviewBusy = false; BusyChanged(); }
    }

    public void AddExclusionPath(string path)
    {
        // Ignored while any job is busy. Duplicates are found case-insensitively, so "C:\Temp"
        // blocks a later "c:\temp".
        if (!CanEditSettings || exclusions.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
        ExcludedPaths.Add(Row(path));
        exclusions = [.. exclusions, path];
        Save();
    }

    /// <summary>
    /// Each row's command captures its own path, so removing it drops that path from both the
    /// visible rows and the saved list, then writes the settings.
    /// </summary>
    private ExcludedPathRow Row(string path) => new(path, new RelayCommand(_ =>
    {
        if (!CanEditSettings) return;
        ExcludedPaths.Remove(ExcludedPaths.First(r => r.Path == path));
        exclusions = exclusions.Where(p => p != path).ToArray();
        Save();
    }, _ => CanEditSettings));

    /// <summary>
    /// On an IO or access error the status shows the message and returns before the gate changes,
    /// so the pages stay blocked. After the first successful write, the gate opens and the listed
    /// pages re-check their readiness. Later saves return early.
    /// </summary>
    private void Save()
    {
        try { new AppSettings(appearance, exclusions).Write(settingsPath); SettingsStatus = ""; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { SettingsStatus = "Settings could not be saved: " + e.Message; return; }
        if (settingsReady) return;
        settingsReady = true;
        Cleanup.RefreshReadiness(); Shortcuts.RefreshReadiness(); Services.RefreshReadiness(); FileTools.RefreshReadiness(); Maintenance.RefreshReadiness(); Tuneup.RefreshReadiness(); QuickClean.Refresh();
    }

    /// <summary>
    /// Cancels the overview read and every registered job, History included.
    /// </summary>
    public void CancelOperations()
    {
        overviewCancellation?.Cancel();
        Cancel(null);
    }

    /// <summary>
    /// Cancels every job except the given page, and only where the cancel command is enabled at
    /// that moment.
    /// </summary>
    private void Cancel(object? except)
    {
        foreach (var job in jobs)
            if (job.Page != except && job.Cancel().CanExecute(null)) job.Cancel().Execute(null);
    }

    /// <summary>
    /// The overview source is cancelled but not disposed here. Each registered page is disposed
    /// through its Owned entry.
    /// </summary>
    public void Dispose()
    {
        overviewCancellation?.Cancel();
        foreach (var job in jobs) job.Owned.Dispose();
    }
}
