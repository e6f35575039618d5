/*
 * Hosts the right-click menu registry editor over a RegistryViewModel and routes its remove and
 * restore confirmations to modal RegistryReviewWindow dialogs. The model is disposed once the
 * window closes. Closing asks a CloseGate what to do with the busy flag, and it may stop running
 * work before it tries to close again.
 */
using System.ComponentModel;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;
using SystemDoctor.Core.RegistryMaintenance;
using System.Windows;
using System.Threading.Tasks;

namespace SystemDoctor.App.Views;

public partial class ContextMenuAdminWindow:Window{
 private readonly RegistryViewModel model;
 private readonly CloseGate gate=new();
 public ContextMenuAdminWindow(RegistryViewModel model,string account){
  InitializeComponent();
  if(!model.IsComManager)Title="Right-Click Menu Settings - System Doctor Administrator";
  this.model=model;DataContext=model;
  OperatorNotice.Text="Running as: "+account+"  |  Source: All Users > Classes\\"+(model.IsComManager?"CLSID":"*\\shell");
  WindowSizing.Attach(this,1200,900,900,650);
  model.ConfirmRemove=plan=>Task.FromResult(new RegistryReviewWindow(plan){Owner=this}.ShowDialog()==true);
  model.ConfirmRestore=plan=>Task.FromResult(new RegistryReviewWindow(plan){Owner=this}.ShowDialog()==true);
  Closed+=(_,_)=>model.Dispose();
 }
 protected override async void OnClosing(CancelEventArgs e)
 {
  var decision=gate.Request(model.IsBusy);
  if(decision.CancelClose)
  {
   e.Cancel=true;
   if(decision.BeginStop)
   {
    // Requests cancellation, polls every 50 ms until the model is idle, then calls Close again so
    // that OnClosing runs and consults the gate afresh.
    model.CancelCommand.Execute(null);
    while(model.IsBusy)await Task.Delay(50);
    Close();
   }

   return;
  }

  base.OnClosing(e);
 }
}
