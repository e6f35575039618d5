/*
 * Hosts registry management for machine registrations only, and rejects any RegistryViewModel that
 * is not a machine manager. Removals and restorations are each confirmed in a modal
 * RegistryReviewWindow. A close requested while the model is busy goes through CloseGate, which
 * can cancel the work and wait for it.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SystemDoctor.App.Resources;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;

namespace SystemDoctor.App.Views;

public partial class MachineRegistrationAdminWindow
{
    private readonly RegistryViewModel model;
    private readonly CloseGate gate = new();

    public MachineRegistrationAdminWindow(RegistryViewModel model, string account)
    {
        // This check runs before InitializeComponent, so a wrong model throws before any UI is
        // built.
        if (!model.IsMachineManager) throw new ArgumentException(strings.MachineRegistrationsOnly);
        InitializeComponent();
        this.model = model;
        DataContext = model;
        // The notice puts the operating account between two resource strings.
        OperatorNotice.Text = strings.OperatorNoticePrefix + account + strings.MachineCredentialValidationSuffix;
        WindowSizing.Attach(this, 1200, 900, 900, 650);
        // Only a true DialogResult confirms; a null or false result declines the removal.
        model.ConfirmRemove = p => Task.FromResult(new RegistryReviewWindow(p) { Owner = this }.ShowDialog()==true);
        model.ConfirmRestore = p => Task.FromResult(new RegistryReviewWindow(p) { Owner = this }.ShowDialog()==true);
        // The window owns the model's disposal once it has closed.
        Closed += (_, _) => model.Dispose();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        var decision = gate.Request(model.IsBusy);
        if (!decision.CancelClose) { base.OnClosing(e); return; }
        // This is set before any await, because the caller reads e.Cancel when this async method
        // first yields.
        e.Cancel = true;
        if (decision.BeginStop)
        {
            model.CancelCommand.Execute(null);
            while (model.IsBusy) await Task.Delay(50);
            // The loop polls every 50 ms. Close re-enters OnClosing, so the gate is asked again
            // once IsBusy is false.
            Close();
        }
    }
}
