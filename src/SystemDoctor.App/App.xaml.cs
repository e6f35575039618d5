using System.Windows;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;
using SystemDoctor.Core.Storage;
using SystemDoctor.Windows;
using SystemDoctor.Windows.FirewallMaintenance;
using SystemDoctor.Windows.RegistryMaintenance;

namespace SystemDoctor.App;

public partial class App : Application
{
    private AppDiagnosticLog? log;

    // Opens the diagnostics log, applies the saved appearance (or the one the elevated relaunch passed) and shows the
    // main window, or only the admin window named by the launch's --window= argument.
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Every file the app keeps lives under this per-user folder: the log, the settings and
        // each tool's backups.
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SystemDoctor");
        log = new AppDiagnosticLog(Path.Combine(data, "Logs"));
        AppDiagnostics.Open(log);
        // Handled is left false, so an unhandled exception still ends the process; this only
        // records it first.
        DispatcherUnhandledException += (_, args) => AppDiagnostics.Write("App", "Unhandled " + args.Exception);
        var settingsPath = Path.Combine(data, "settings.json");
        var settings = AppSettings.Read(settingsPath);
        AppDiagnostics.Write("App", "Startup " + string.Join(' ', e.Args));
        // The launch arguments are read before the saved appearance is applied.
        ThemeManager.ConfigureStartup(e.Args);
        ThemeManager.ApplyStartup(settings.Appearance);
        // A local function, so each caller asks about readiness at the moment of the call rather
        // than once at startup.
        bool ready() => MainViewModel.SettingsReady(settings, settingsPath);
        // Any anchor not listed below, including none, opens the main window. Exclusions are read
        // through lambdas on each use, and null counts as an empty list.
        MainWindow = WindowLaunchContext.Anchor switch
        {
            "services" => new Views.ServicesAdminWindow(MainViewModel.NewServices(ready)),
            "filetools" => new Views.FileAccessWindow(MainViewModel.NewFileTools(data, () => settings.Exclusions ?? [], ready)),
            "maintenance" => new Views.MaintenanceWindow(MainViewModel.NewSystemMaintenance(data), true),
            "firewall" => new Views.FirewallAdminWindow(new FirewallViewModel(FirewallRuntime.Create(() => settings.Exclusions ?? [], ready),
                FirewallRuntime.Operator)),
            "startup" => new Views.StartupAdminWindow(new StartupManagerViewModel(Path.Combine(data, "Startup"), true, ready, () => settings.Exclusions ?? [])),
            "helpfiles" => new Views.HelpFilesAdminWindow(new RegistryViewModel(HelpFilesRuntime.Create(Path.Combine(data, "HelpFiles"), ready), () => settings.Exclusions ?? []) { IsHelpManager = true },
                Environment.UserDomainName + "\\" + Environment.UserName),
            "contextmenu" => new Views.ContextMenuAdminWindow(new RegistryViewModel(ContextMenuRuntime.Create(), () => settings.Exclusions ?? []), ContextMenuRuntime.Operator),
            "com" => new Views.ContextMenuAdminWindow(new RegistryViewModel(ComComponentsRuntime.Create(() => settings.Exclusions ?? []), () => settings.Exclusions ?? []) { IsComManager = true },
                ComComponentsRuntime.Operator),
            "uninstaller" => new Views.UninstallerAdminWindow(new RegistryViewModel(UninstallerRuntime.Create(() => settings.Exclusions ?? []), () => settings.Exclusions ?? []),
                UninstallerRuntime.Operator),
            "machineregistration" => new Views.MachineRegistrationAdminWindow(new RegistryViewModel(MachineRegistrationRuntime.Create(Path.Combine(data, "MachineRegistration"), ready),
                () => settings.Exclusions ?? []) { IsMachineManager = true }, MachineRegistrationRuntime.Operator),
            _ => new MainWindow(new MainViewModel(data, settings, settingsPath,
                new Windows.Inventory.SystemInventoryCollector(new Windows.Services.WindowsServiceBackend(), new Windows.Shortcuts.ShortcutMaintenance(data),
                    new Windows.StartupManagement.WindowsStartupBackend(false, ready),
                    new Core.RegistryMaintenance.RegistryMaintenanceService(new Windows.RegistryMaintenance.CurrentUserRegistryBackend(),
                        new Core.RegistryMaintenance.RegistryBackupRepository(new Windows.RegistryMaintenance.RegistryBackupStorage(Path.Combine(data, "Registry"))), null, true))))
        };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        log?.Dispose();
        base.OnExit(e);
    }
}
