using System.Windows;
using System.Windows.Controls;

using SystemDoctor.App.ViewModels;

namespace SystemDoctor.App.Views;

public partial class FileToolsSimpleView : UserControl
{
    public FileToolsSimpleView() => InitializeComponent();

    async void BrowseFile(object sender, RoutedEventArgs e) => await FileToolsPicker.File(this, false);
    async void BrowseFolder(object sender, RoutedEventArgs e) => await FileToolsPicker.File(this, true);
    void ChooseRecovery(object sender, RoutedEventArgs e) => FileToolsPicker.Recovery(this);
}
