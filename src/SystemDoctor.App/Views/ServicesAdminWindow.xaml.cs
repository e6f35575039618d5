/*
 * Window hosting the services view model. It wires the model's confirmation callbacks to modal
 * review dialogs, disposes the model once the window has closed, and holds off closing while the
 * model is busy.
 */
#nullable enable
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;
namespace SystemDoctor.App.Views;

public partial class ServicesAdminWindow : Window
{
    private readonly ServicesViewModel model;
	private readonly CloseGate closeGate = new();

    public ServicesAdminWindow(ServicesViewModel model)
    {
        InitializeComponent();
        this.model=model;DataContext=model;WindowSizing.Attach(this,1120,840,850,550);AttachReview(this,model);Closed+=(_,_)=>model.Dispose();
    }
    public static void AttachReview(Window owner,ServicesViewModel model)
    {
        // ShowDialog blocks here, so the returned task is already complete and carries whether the
        // user confirmed.
        model.ConfirmDisable=plan=>Task.FromResult(new ServiceReviewWindow(plan){Owner=owner}.ShowDialog()==true);
        model.ConfirmRestore=plan=>Task.FromResult(new ServiceReviewWindow(plan){Owner=owner}.ShowDialog()==true);
	}
	protected override async void OnClosing(CancelEventArgs e)
	{
		var decision = closeGate.Request(model.IsBusy);
		if (decision.CancelClose)
		{
			// Cancel is set before the first await because the closing event reads it as soon as
			// this handler yields.
			e.Cancel = true;
			if (decision.BeginStop)
			{
				model.CancelCommand.Execute(null);
				while (model.IsBusy)
					await Task.Delay(50);
				// Closing again re-enters OnClosing, where the gate decides once more after IsBusy
				// has turned false.
				Close();
			}
			return;
		}
		base.OnClosing(e);
	}
	}
