using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Inventory;
using SystemDoctor.Core.Storage;

namespace SystemDoctor.App.ViewModels;

public sealed record NavigationItem(string Key, string Label, string Glyph, string Section);

public sealed record PerformanceMetric(string Metric, string Current, string Previous);

public sealed record PerformanceProcessRow(string Name, int Pid, string Cpu, string Memory, int Samples);

public sealed record ExcludedPathRow(string Path, RelayCommand RemoveCommand);

// The shell: the sidebar's pages, each job page one owned view model and one navigation item; the Overview and
// Settings pages (this model is their DataContext); and the saved settings.
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly ISystemInventory inventory;
    private readonly string settingsPath;
    private readonly ObservableCollection<NavigationItem> items = [];
    private readonly Dictionary<string, object> pages = [];
    private readonly List<(object Page, Func<bool> Busy, Func<ICommand> Cancel, IDisposable Owned)> jobs = [];
    private readonly Stack<NavigationItem> visited = new();
    private NavigationItem current;
    private string appearance, overviewStatus = "Ready", overviewWarnings = "", settingsStatus = "";
    private IReadOnlyList<string> exclusions;
    private CancellationTokenSource? overviewCancellation;
    private bool overviewBusy;

    public MainViewModel(string dataDirectory, AppSettings settings, string settingsPath, ISystemInventory inventory)
    {
        this.inventory = inventory;
        this.settingsPath = settingsPath;
        appearance = AppearanceCatalog.Normalize(settings.Appearance);
        exclusions = settings.Exclusions ?? [];
        foreach (var path in exclusions) ExcludedPaths.Add(Row(path));
        Navigation = new ListCollectionView(items) { GroupDescriptions = { new PropertyGroupDescription(nameof(NavigationItem.Section)) } };
        BackCommand = new RelayCommand(_ => Go(visited.Pop(), false), _ => visited.Count > 0);
        RefreshOverviewCommand = new AsyncCommand(RefreshOverviewAsync, e => OverviewStatus = "Failed: " + e.Message, () => !overviewBusy);
        items.Add(current = new("overview", "Overview", "\uE80F", "Home"));
        History = Own(new("history", "History", "\uE81C", "Home"),
            new RecoveryHubViewModel(RefreshHistoryAsync, BuildHistory, () => !jobs.Any(j => j.Busy()), () => Cancel(History)), p => p.IsBusy, p => p.CancelCommand);
        // The job pages join here, one line each: Name = Own(new(key, label, glyph, section), new ...ViewModel(..., Exclusions), p => p.IsBusy, p => p.CancelCommand);
        items.Add(new("settings", "Settings", "\uE713", "App"));
        RefreshOverviewCommand.Execute(null);
    }

    public RecoveryHubViewModel History { get; }

    public ICollectionView Navigation { get; }
    public NavigationItem CurrentItem { get => current; set { if (value is not null && value != current) Go(value, true); } }
    public string CurrentKey => current.Key;
    public object? CurrentPage => pages.GetValueOrDefault(current.Key);
    public RelayCommand BackCommand { get; }
    public event Action<string>? PageLeaving;
    public event Action<string>? PageArrived;

    public string Version => "v" + typeof(MainViewModel).Assembly.GetName().Version;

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
    public string DriveText => Overview is { } o ? $"{o.DriveName}: {ByteSize.Format(o.DriveFree)} free of {ByteSize.Format(o.DriveTotal)}" : "";
    public string CpuText => Overview?.CpuPercent is { } cpu ? $"{cpu:N0} % busy" : "Not measured";
    public IReadOnlyList<StartupEntry> StartupEntries { get; private set; } = [];
    public IReadOnlyList<ServiceEntry> ServiceEntries { get; private set; } = [];
    public IReadOnlyList<RegistryFinding> RegistryFindings { get; private set; } = [];
    public IReadOnlyList<ShortcutFinding> ShortcutFindings { get; private set; } = [];
    public string OverviewWarnings { get => overviewWarnings; private set => Set(ref overviewWarnings, value); }
    public string OverviewStatus { get => overviewStatus; private set => Set(ref overviewStatus, value); }
    public AsyncCommand RefreshOverviewCommand { get; }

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
        PageLeaving?.Invoke(current.Key);
        if (remember) visited.Push(current);
        current = item;
        Raise(nameof(CurrentItem)); Raise(nameof(CurrentKey)); Raise(nameof(CurrentPage));
        BackCommand.Refresh();
        PageArrived?.Invoke(item.Key);
    }

    private void BusyChanged()
    {
        Raise(nameof(IsOperationBusy)); Raise(nameof(CanEditSettings));
        foreach (var row in ExcludedPaths) row.RemoveCommand.Refresh();
        RefreshOverviewCommand.Refresh();
        History.RefreshCommands();
    }

    // The children's saved originals and their restore actions: each job page with originals adds its reload and rows.
    private Task<IReadOnlyList<string>> RefreshHistoryAsync(CancellationToken token) => Task.FromResult<IReadOnlyList<string>>([]);
    private IEnumerable<RecoveryHubItem> BuildHistory() => [];

    private async Task RefreshOverviewAsync()
    {
        overviewCancellation?.Dispose();
        overviewCancellation = new();
        var token = overviewCancellation.Token;
        overviewBusy = true; BusyChanged();
        OverviewStatus = "Reading this PC...";
        try
        {
            Overview = await inventory.ReadOverviewAsync(token);
            var startup = await inventory.ReadStartupAsync(token);
            var services = await inventory.ReadServicesAsync(token);
            var registry = await inventory.ReadRegistryAsync(token);
            var shortcuts = await inventory.ReadShortcutsAsync(token);
            (StartupEntries, ServiceEntries, RegistryFindings, ShortcutFindings) = (startup.Items, services.Items, registry.Items, shortcuts.Items);
            foreach (var name in new[] { nameof(Overview), nameof(MemoryText), nameof(DriveText), nameof(CpuText), nameof(StartupEntries), nameof(ServiceEntries), nameof(RegistryFindings), nameof(ShortcutFindings) }) Raise(name);
            OverviewWarnings = string.Join(Environment.NewLine, [.. startup.Warnings, .. services.Warnings, .. registry.Warnings, .. shortcuts.Warnings]);
            OverviewStatus = "Ready";
        }
        catch (OperationCanceledException) { OverviewStatus = "Cancelled"; }
        finally { overviewBusy = false; BusyChanged(); }
    }

    public void AddExclusionPath(string path)
    {
        if (!CanEditSettings || exclusions.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
        ExcludedPaths.Add(Row(path));
        exclusions = [.. exclusions, path];
        Save();
    }

    private ExcludedPathRow Row(string path) => new(path, new RelayCommand(_ =>
    {
        if (!CanEditSettings) return;
        ExcludedPaths.Remove(ExcludedPaths.First(r => r.Path == path));
        exclusions = exclusions.Where(p => p != path).ToArray();
        Save();
    }, _ => CanEditSettings));

    private void Save()
    {
        try { new AppSettings(appearance, exclusions).Write(settingsPath); SettingsStatus = ""; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { SettingsStatus = "Settings could not be saved: " + e.Message; }
    }

    public void CancelOperations()
    {
        overviewCancellation?.Cancel();
        Cancel(null);
    }

    private void Cancel(object? except)
    {
        foreach (var job in jobs)
            if (job.Page != except && job.Cancel().CanExecute(null)) job.Cancel().Execute(null);
    }

    public void Dispose()
    {
        overviewCancellation?.Cancel();
        foreach (var job in jobs) job.Owned.Dispose();
    }
}
