/*
 * Hosts the firewall admin view over a FirewallViewModel, plus the modal review dialog it opens to
 * confirm changes. Closing while the model is busy goes through CloseGate, which can keep the
 * window open until a cancel finishes.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;

namespace SystemDoctor.App.Views;

public partial class FirewallAdminWindow
{
    private readonly FirewallViewModel model;
    private readonly CloseGate gate = new();

    public FirewallAdminWindow(FirewallViewModel model)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;
        WindowSizing.Attach(this, 1200, 900, 900, 650);
        // The dialog is modal, so its result is known before it is wrapped in a task. A null or
        // false DialogResult counts as declined.
        model.Confirm = p => Task.FromResult(new FirewallReviewWindow(p) { Owner = this }.ShowDialog()==true);
        // The window owns the model's disposal once it has closed.
        Closed += (_, _) => model.Dispose();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        var decision = gate.Request(model.IsBusy);
        if (!decision.CancelClose) { base.OnClosing(e); return; }
        // This must be set before any await, because the caller reads e.Cancel as soon as this
        // async method first yields.
        e.Cancel = true;
        if (decision.BeginStop)
        {
            model.CancelCommand.Execute(null);
            while (model.IsBusy) await Task.Delay(50);
            // The loop polls IsBusy every 50 ms. Close then re-enters OnClosing, so the gate is
            // asked again with an idle model.
            Close();
        }
    }
}

public partial class FirewallReviewWindow
{
    public FirewallReviewWindow(FirewallReview review)
    {
        InitializeComponent();
        DataContext = review;
        WindowSizing.Attach(this, 700, 620, 590, 320);
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the modal dialog. Without the acknowledgment checked, the
        // click does nothing and the dialog stays open.
        if (Acknowledgment.IsChecked == true) DialogResult = true;
    }
}
