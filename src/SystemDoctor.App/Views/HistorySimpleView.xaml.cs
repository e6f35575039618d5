/*
 * Code-behind for the simple history view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class HistorySimpleView : UserControl
{
    public HistorySimpleView() => InitializeComponent();
}
