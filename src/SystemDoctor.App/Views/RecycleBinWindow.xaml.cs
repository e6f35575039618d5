/*
 * Hosts the recycle bin maintenance view. The constructor builds the view model from the injected
 * service and the exclusions and readiness callbacks, makes it the data context, and installs a
 * modal review dialog as the view model's confirmation step before permanent removal. While the
 * model is busy, closing is refused and its cancel command runs instead. The model is disposed
 * once the window has actually closed. The review dialog lists each planned item and returns true
 * only after the acknowledgment box is ticked and confirm is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;
using SystemDoctor.Core.RecycleBin;

namespace SystemDoctor.App.Views;

public partial class RecycleBinWindow
{
    public RecycleBinViewModel Model { get; }
    public RecycleBinWindow(IRecycleBinMaintenance service, Func<IReadOnlyList<string>> exclusions, Func<bool> ready)
    {
        InitializeComponent();
        Model = new(service,exclusions,ready); DataContext = Model;
        // Review blocks as a modal dialog, and Task.FromResult wraps its bool so the view model
        // can await the answer.
        Model.ConfirmRemove = plan => Task.FromResult(Review(plan));
        WindowSizing.Attach(this,1000,720,650,450);
        // Dispose is tied to Closed rather than Closing, so it runs only after OnClosing has let
        // the close go through.
        Closing += OnClosing; Closed += (_, _) => Model.Dispose();
    }
    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    { if(!Model.IsBusy)return; e.Cancel=true; Model.CancelCommand.Execute(null); }
    bool Review(RecycleBinPlan plan)
    {
        var dialog=new Window{Owner=this,Title="Review permanent deletion",Width=850,Height=580,
            Icon=Icon,FontFamily=FontFamily,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        // Resource references, unlike plain assignments, keep following the theme brushes if the
        // resources change.
        dialog.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,"WindowBackgroundBrush");
        dialog.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,"TextBrush");
        var root=new System.Windows.Controls.Grid{Margin=new Thickness(20)};
        root.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty,"WindowBackgroundBrush");
        // There are four rows: the summary, the list (default star height takes the remaining
        // space), the acknowledgment and the buttons.
        root.RowDefinitions.Add(new(){Height=GridLength.Auto});
        root.RowDefinitions.Add(new());root.RowDefinitions.Add(new(){Height=GridLength.Auto});
        root.RowDefinitions.Add(new(){Height=GridLength.Auto});
        var summary=new System.Windows.Controls.TextBlock{Text=$"This immediately and irrevocably removes {plan.Items.Count} item(s), original location(s), metadata files, sizes and timestamps.",
            TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)};
        root.Children.Add(summary);
        // Each entry spans four lines: original path, size in bytes with deletion time, metadata
        // file path and data file path.
        var list=new System.Windows.Controls.ListBox{ItemsSource=plan.Items.Select(x=>$"{x.Metadata.OriginalPath}\n{x.Metadata.Size} B · {x.Metadata.DeletedUtc:yyyy-MM-dd HH:mm:ss}\n{x.MetadataPath}\n{x.DataPath}").ToArray()};
        list.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,"WindowBackgroundBrush");
        list.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,"TextBrush");
        list.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,"Border");
        System.Windows.Controls.Grid.SetRow(list,1);root.Children.Add(list);
        var acknowledgment=new System.Windows.Controls.CheckBox{Margin=new Thickness(0,12,0,12),
            Content=new System.Windows.Controls.TextBlock{Text="I understand these exact reviewed items cannot be restored by SystemDoctor.",TextWrapping=TextWrapping.Wrap},
            IsChecked=false};
        System.Windows.Controls.Grid.SetRow(acknowledgment,2);root.Children.Add(acknowledgment);
        var actions=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
        // Cancel is both the default and the cancel button, so Enter and Escape both decline.
        var cancel=new System.Windows.Controls.Button{Content="Cancel",IsCancel=true,IsDefault=true,
            Padding=new Thickness(14,7,14,7),Margin=new Thickness(0,0,8,0)};
        cancel.Click+=(_,_)=>dialog.DialogResult=false;
        var confirm=new System.Windows.Controls.Button{Content="Permanently delete",IsEnabled=false,Padding=new Thickness(14,7,14,7)};
        acknowledgment.Checked+=(_,_)=>confirm.IsEnabled=true;
        acknowledgment.Unchecked+=(_,_)=>confirm.IsEnabled=false;
        // The click checks the box state again instead of relying only on IsEnabled.
        confirm.Click+=(_,_)=>{if(acknowledgment.IsChecked==true)dialog.DialogResult=true;};
        actions.Children.Add(cancel);actions.Children.Add(confirm);
        System.Windows.Controls.Grid.SetRow(actions,3);root.Children.Add(actions);
        // Anything other than an explicit true, such as closing from the title bar, counts as
        // declined.
        dialog.Content=root;WindowSizing.Attach(dialog,850,580,600,400);return dialog.ShowDialog()==true;
    }
}
