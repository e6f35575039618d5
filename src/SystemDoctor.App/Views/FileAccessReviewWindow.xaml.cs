/*
 * Shows a confirmation dialog for a FileAccessPlan, taking its heading, action and button labels
 * from whether the plan is a restore or a permission reset. It returns true only when the
 * acknowledgment box is ticked and Apply is clicked.
 */
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.FileTools;
using System.IO;
using System.Windows;

namespace SystemDoctor.App.Views;

public partial class FileAccessReviewWindow:Window
{
 public FileAccessReviewWindow(FileAccessPlan plan)
 {
  InitializeComponent();
  var heading=plan.IsRestore?"Restore target":plan.Action switch
  {
   FileAction.RepairAccess=>"Reset permissions",
   _=>"Move file"
  };
  var action=plan.IsRestore?"Restore to this location":plan.Action switch
  {
   FileAction.RepairAccess=>"Reset permissions",
   _=>"Move file"
  };

  // For a restore, the plan's destination is shown as the source and the target is left blank.
  DataContext=new{
   Heading=heading,
   Source=plan.IsRestore?plan.Destination:plan.Path,
   Target=plan.IsRestore?"":plan.Destination,
   ActionText=action,
   Review=plan.Review,
   ConfirmText=plan.IsRestore?"Restore Target":plan.Action switch
   {
    FileAction.RepairAccess=>"Reset Permissions",
    _=>"Move File"
   }
  };

  WindowSizing.Attach(this,680,590,500,400);
 }

 private void ApplyClick(object sender,RoutedEventArgs e)
 {
  if(Acknowledgment.IsChecked==true)
  {
   DialogResult=true;
  }
 }
}
