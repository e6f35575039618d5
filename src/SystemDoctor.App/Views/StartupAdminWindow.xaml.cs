/*
 * Hosts the startup manager view model and disposes it once the window has closed. While the model
 * is busy, a close request is held back until the running work has been cancelled.
 */
using System.ComponentModel;
using System.Windows;

using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;

namespace SystemDoctor.App.Views;

public partial class StartupAdminWindow
{
    private readonly StartupManagerViewModel model;
    private readonly CloseGate closeGate = new CloseGate();

    public StartupAdminWindow(StartupManagerViewModel model)
    {
        InitializeComponent();

        this.model = model;

        DataContext = model;

        WindowSizing.Attach(
            this,
            maxWidth: 1120,
            maxHeight: 840,
            minWidth: 760,
            minHeight: 540);

        Closed += (_, _) => model.Dispose();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        CloseDecision decision = closeGate.Request(model.IsBusy);

        if (!decision.CancelClose)
        {
            base.OnClosing(e);

            return;
        }

        // The cancel must be set before any await, because the caller reads it as soon as
        // OnClosing returns.
        e.Cancel = true;

        if (!decision.BeginStop)
        {
            return;
        }

        model.CancelCommand.Execute(null);

        // Polls every 50 ms without blocking the UI thread.
        while (model.IsBusy)
        {
            await Task.Delay(50);
        }

        // Closing again re-enters OnClosing, so the gate is asked once more, now with IsBusy
        // false.
        Close();
    }
}
