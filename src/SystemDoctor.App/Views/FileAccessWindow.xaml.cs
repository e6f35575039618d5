/*
 * Hosts a file access view model in a sized window and sends its review requests to a modal
 * dialog. On closing, it asks the close gate whether to allow the close; if not, it may cancel
 * running work, wait for it, and close again. The model is disposed once the window has closed.
 */
using System.ComponentModel;
using System.Windows;

using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;
using SystemDoctor.Core.FileTools;

namespace SystemDoctor.App.Views;

public partial class FileAccessWindow : Window
{
    readonly FileAccessViewModel model;
    readonly CloseGate closeGate = new();

    public FileAccessWindow(FileAccessViewModel model)
    {
        InitializeComponent();
        this.model = model;
        DataContext = model;
        WindowSizing.Attach(this, 1120d, 850d, 760d, 540d);
        AttachReview(this, model);
        Closed += delegate { model.Dispose(); };
    }

    /// <summary>
    /// The dialog is modal, so the task is already complete when returned, and it is true only if
    /// the review window returned true.
    /// </summary>
    public static void AttachReview(Window owner, FileAccessViewModel model) =>
        model.ConfirmReview = plan => Task.FromResult(new FileAccessReviewWindow(plan) { Owner = owner }.ShowDialog() == true);

    protected override async void OnClosing(CancelEventArgs e)
    {
        CloseDecision decision = closeGate.Request(model.IsBusy);
        if (!decision.CancelClose)
        {
            base.OnClosing(e);
            return;
        }
        e.Cancel = true;
        if (!decision.BeginStop) return;
        model.CancelCommand.Execute(null);
        while (model.IsBusy) await Task.Delay(50);
        Close();
    }
}
