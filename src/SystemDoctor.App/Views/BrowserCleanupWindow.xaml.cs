/*
 * Hosts the browser cleanup screen, binding a BrowserCleanupViewModel built from the injected
 * service. It plugs a dialog built in code into the view model as its ConfirmClean callback. When
 * the model asks for confirmation, Review lists every selected item and returns true only after
 * the user ticks the consent box and presses Clean. Closing is refused while the model is busy,
 * and both the close attempt and the final status are written to diagnostics.
 */
using SystemDoctor.App.ViewModels;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.BrowserCleanup;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class BrowserCleanupWindow:Window{
 public BrowserCleanupViewModel Model{get;}
 public BrowserCleanupWindow(IBrowserCleanup service){
  InitializeComponent();
  Model=new(service);DataContext=Model;
  // Review runs the modal dialog synchronously, so its answer is wrapped in a completed task to
  // fit the async callback.
  Model.ConfirmClean=items=>Task.FromResult(Review(items));
  WindowSizing.Attach(this,1050,760,690,460);
  Closing+=(_,e)=>
  {
   // Closing is blocked while an operation is running; the log line records the busy flag and
   // whether the close was refused.
   if(Model.IsBusy)e.Cancel=true;
   AppDiagnostics.Write(
    "Browser cleanup window closing",
    "Busy=" + Model.IsBusy + ", Cancelled=" + e.Cancel);
  };
  Closed+=(_,_)=>AppDiagnostics.Write("Browser cleanup window closed",Model.Status);
 }
 bool Review(IReadOnlyList<BrowserCleanupItem> items){
  var dialog=new Window{Owner=this,Title="Confirm Cleanup",
   Width=820,Height=590,MinWidth=600,MinHeight=420,WindowStartupLocation=WindowStartupLocation.CenterOwner,FontFamily=FontFamily,Icon=Icon};
  dialog.SetResourceReference(BackgroundProperty,"WindowBackgroundBrush");
  dialog.SetResourceReference(ForegroundProperty,"TextBrush");
  var grid=new Grid{Margin=new(20)};
  grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  grid.RowDefinitions.Add(new RowDefinition());
  grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  var text=$"Clean {items.Count:N0} Browser session or data item(s) now?";
  // The disclaimer is added when at least one item is not cache, so a list of only cache items
  // shows no disclaimer.
  if(items.Any(x=>x.Kind!=BrowserDataKind.Cache))text+=" Sync, cloud, account, and saved passwords are not included.";
  grid.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,12)});
  // Each entry is one multi-line string of browser, profile and kind, then location, size and
  // detail; cache items show a file count plus bytes, and other kinds show bytes only.
  var review=new ListBox{ItemsSource=items.Select(x=>
   x.Browser+" / "+x.Profile+" / "+x.Kind+"\n"+x.Location+"\n"+
   (x.Kind!=BrowserDataKind.Cache?"Approx. "+x.Bytes.ToString("N0")+" bytes":x.FileCount.ToString("N0")+" files / approx. "+x.Bytes.ToString("N0")+" bytes")+"\n"+
   x.Detail).ToArray(),HorizontalContentAlignment=HorizontalAlignment.Stretch,ItemTemplate=new DataTemplate{VisualTree=new(typeof(TextBlock))}};
  review.ItemTemplate.VisualTree.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding());
  review.ItemTemplate.VisualTree.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);
  review.SetResourceReference(BackgroundProperty,"SurfaceBrush");review.SetResourceReference(ForegroundProperty,"TextBrush");
  Grid.SetRow(review,1);grid.Children.Add(review);
  var consent=new CheckBox{Content="I understand the selected browser data will be removed.",
   Margin=new(0,12,0,12)};
  Grid.SetRow(consent,2);grid.Children.Add(consent);
  var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
  // Cancel is both the default and the cancel button, so Enter and Escape each decline rather than
  // clean.
  var cancel=new Button{Content="Cancel",IsCancel=true,IsDefault=true,
   Padding=new(14,7,14,7),Margin=new(0,0,8,0)};
  cancel.Click+=(_,_)=>dialog.DialogResult=false;
  var clean=new Button{Content="Clean",IsEnabled=false,Padding=new(14,7,14,7)};
  consent.Checked+=(_,_)=>clean.IsEnabled=true;
  consent.Unchecked+=(_,_)=>clean.IsEnabled=false;
  // Consent is checked again on click, so Clean accepts only while the box is ticked.
  clean.Click+=(_,_)=>{if(consent.IsChecked==true)dialog.DialogResult=true;};
  actions.Children.Add(cancel);actions.Children.Add(clean);
  Grid.SetRow(actions,3);grid.Children.Add(actions);
  // ShowDialog yields null when the dialog is closed from its title bar, and this comparison
  // treats that as a refusal.
  dialog.Content=grid;WindowSizing.Attach(dialog,820,590,600,420);return dialog.ShowDialog()==true;
 }
 private void ReturnClick(object sender,RoutedEventArgs e){Close();}
}
