/*
 * Code-behind for the file tools view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class FileToolsView : UserControl
{
    public FileToolsView() => InitializeComponent();
}
