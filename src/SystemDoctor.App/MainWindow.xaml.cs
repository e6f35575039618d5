using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.Views;
using SystemDoctor.App.ViewModels;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SystemDoctor.App;

/// <summary>
/// Custom-chrome main window. The header bar is authored in XAML; this code-behind wires the
/// view model's review dialogs, the help and about windows, the minimize/maximize/close
/// buttons and the close-while-working handling.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel model;
    private Views.HelpWindow? help;
    private Views.AboutWindow? about;

    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;

        // Alt+Left steps back through the page flow.
        InputBindings.Add(new KeyBinding(model.BackCommand, Key.Left, ModifierKeys.Alt));

        Infrastructure.PagePresentationState.Attach(this, PageHost, model);

        // F1 opens the Help window. CanExecute is forced true.
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, (sender, executedEventArgs) => OpenHelp(), (sender, canExecuteArgs) => canExecuteArgs.CanExecute = true));
        InputBindings.Add(new KeyBinding(ApplicationCommands.Help, Key.F1, ModifierKeys.None));

        // At most 1280×960 and at least 960×600, both reduced to fit the work area.
        WindowSizing.Attach(this, 1280, 960, 960, 600);

        MaximizedWorkArea.Attach(this);

        // Cleanup review opens its own modal window seeded with the proposal and resolves to the user's choice.
        model.Cleanup.ConfirmReview = proposal => Task.FromResult(new ReviewWindow(proposal) { Owner = this }.ShowDialog() == true);

        // Shortcut removal and restore reviews open as modal dialogs the same way.
        model.Shortcuts.ConfirmRemove = plan => Task.FromResult(new ShortcutReviewWindow(plan) { Owner = this }.ShowDialog() == true);
        // ShowDialog blocks until the dialog closes, so the task is already complete when
        // returned. Only an explicit true counts as confirmed; closing the dialog yields false or
        // null.
        model.Shortcuts.ConfirmRestore = backups => Task.FromResult(new ShortcutReviewWindow(backups) { Owner = this }.ShowDialog() == true);

        ServicesAdminWindow.AttachReview(this, model.Services);
        FileAccessWindow.AttachReview(this, model.FileTools);

        // Registry removal and restore reviews open as modal dialogs the same way.
        model.Registry.ConfirmRemove = plan => Task.FromResult(new RegistryReviewWindow(plan) { Owner = this }.ShowDialog() == true);
        model.Registry.ConfirmRestore = plan => Task.FromResult(new RegistryReviewWindow(plan) { Owner = this }.ShowDialog() == true);

        // The maintenance workspace opens as a modal child of this window, but not while an operation runs.
        model.Maintenance.OpenWindowRequested = () =>
        {
            // Checked when the request arrives, so a click during a running job does nothing.
            if (!model.IsOperationBusy)
                new MaintenanceWindow(model.Maintenance, false) { Owner = this }.ShowDialog();
        };

        // The view model is disposed only after OnClosing has let the close go ahead.
        Closed += (_, _) => model.Dispose();
    }

    private readonly Infrastructure.CloseGate closeGate = new();
    private void MinimizeClick(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

    private void HelpClick(object sender, RoutedEventArgs e) => OpenHelp();

    private void AboutClick(object sender, RoutedEventArgs e) => OpenAbout();

    // The job windows open from the sidebar as modal children, over the app's exclusions and settings readiness.
    private void BrowserCleanupClick(object sender, RoutedEventArgs e) => new BrowserCleanupWindow(new Windows.BrowserCleanup.BrowserCleanupService(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), null, new Windows.BrowserData.BrowserRecordCleanup(), model.Exclusions, model.Ready)) { Owner = this }.ShowDialog();

    private void RecycleBinClick(object sender, RoutedEventArgs e)
    {
        if (!model.IsOperationBusy)
            new RecycleBinWindow(Windows.RecycleBin.NativeRecycleBinMaintenance.CreateCurrentUser(), model.Exclusions, () => model.Ready() && !model.IsOperationBusy) { Owner = this }.ShowDialog();
    }

    // Firewall changes need administrator rights: the app starts again elevated, straight into the firewall window.
    private void FirewallClick(object sender, RoutedEventArgs e) => Services.DesktopShellService.RunAsAdministrator("firewall");
    /// <summary>
    /// Each name must match a case in App.OnStartup. A declined UAC prompt returns false and leaves
    /// this window as it is.
    /// </summary>
    private void HelpFilesClick(object sender, RoutedEventArgs e) => Services.DesktopShellService.RunAsAdministrator("helpfiles");
    private void ContextMenuClick(object sender, RoutedEventArgs e) => Services.DesktopShellService.RunAsAdministrator("contextmenu");
    private void ComClick(object sender, RoutedEventArgs e) => Services.DesktopShellService.RunAsAdministrator("com");
    private void UninstallerClick(object sender, RoutedEventArgs e) => Services.DesktopShellService.RunAsAdministrator("uninstaller");
    private void MachineRegistrationClick(object sender, RoutedEventArgs e) => Services.DesktopShellService.RunAsAdministrator("machineregistration");

    internal void OpenAbout()
    {
        // Only one About window exists at a time. Closed clears the field so the next call creates
        // a fresh one. It is modeless.
        if (about is null) { about = new Views.AboutWindow { Owner = this }; about.Closed += (_, _) => about = null; about.Show(); return; }
        if (about.WindowState == WindowState.Minimized) about.WindowState = WindowState.Normal;
        about.Activate();
    }

    private void OpenHelp()
    {
        if (help is null) { help = new Views.HelpWindow { Owner = this }; help.Closed += (_, _) => help = null; help.Show(); return; }
        if (help.WindowState == WindowState.Minimized) help.WindowState = WindowState.Normal;
        help.Activate();
    }

    private void MaximizeClick(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        AppDiagnostics.Write("MainWindow", "OnClosing busy=" + model.IsOperationBusy);
        // While nothing is busy the gate lets the close proceed normally.
        var decision = closeGate.Request(model.IsOperationBusy);
        if (!decision.CancelClose) { base.OnClosing(e); return; }
        // Must be set before the first await. The Closing outcome is read when this handler
        // returns at that point.
        e.Cancel = true;
        // Without BeginStop the close is refused and no second stop is started.
        if (!decision.BeginStop) return;
        model.CancelOperations();
        // The job observes its token at its next checkpoint; this closes once it has actually stopped.
        while (model.IsOperationBusy) await Task.Delay(50);
        // This re-enters OnClosing with the operation no longer busy.
        Close();
    }
}
