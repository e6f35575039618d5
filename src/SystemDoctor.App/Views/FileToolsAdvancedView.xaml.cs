/*
 * Code-behind for the advanced file tools view, which sends its browse buttons to the shared
 * picker helpers.
 */
using System.Windows;
using System.Windows.Controls;

using SystemDoctor.App.ViewModels;

namespace SystemDoctor.App.Views;

public partial class FileToolsAdvancedView : UserControl
{
    public FileToolsAdvancedView() => InitializeComponent();

    /// <summary>
    /// The flag is false for a single file and true for a folder.
    /// </summary>
    async void BrowseFile(object sender, RoutedEventArgs e) => await FileToolsPicker.ChooseAndDiagnose(this, false);
    async void BrowseFolder(object sender, RoutedEventArgs e) => await FileToolsPicker.ChooseAndDiagnose(this, true);
    void ChooseRecovery(object sender, RoutedEventArgs e) => FileToolsPicker.ChooseRecoveryFolder(this);
}
