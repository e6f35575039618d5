/*
 * Hosts the registry view model in a window that shows the signed-in account and sends remove and
 * restore confirmations to modal review dialogs owned by this window. On closing, the gate decides
 * from the model's busy state whether to allow the close. When the gate asks for a stop, the
 * window cancels the model's work and closes again once the model goes idle. The model is disposed
 * after the window closes.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;

namespace SystemDoctor.App.Views;

public partial class UninstallerAdminWindow : Window
{
    private readonly RegistryViewModel model;
    private readonly CloseGate gate = new();

    public UninstallerAdminWindow(RegistryViewModel model, string account)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;
        OperatorNotice.Text = "Uninstaller · signed in as " + account;
        WindowSizing.Attach(this, 1200, 900, 900, 650);
        // ShowDialog blocks until the review dialog closes. Only a true result confirms, because
        // null or false never equals true.
        model.ConfirmRemove = plan => Task.FromResult(new RegistryReviewWindow(plan) { Owner = this }.ShowDialog() == true);
        model.ConfirmRestore = plan => Task.FromResult(new RegistryReviewWindow(plan) { Owner = this }.ShowDialog() == true);
        Closed += (_, _) => model.Dispose();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        var decision = gate.Request(model.IsBusy);
        if (!decision.CancelClose)
        {
            base.OnClosing(e);
            return;
        }

        e.Cancel = true;
        if (!decision.BeginStop)
            return;

        model.CancelCommand.Execute(null);
        // Polls every 50 ms until the model is idle. The following Close re-enters OnClosing,
        // which asks the gate again.
        while (model.IsBusy)
            await Task.Delay(50);
        Close();
    }
}
