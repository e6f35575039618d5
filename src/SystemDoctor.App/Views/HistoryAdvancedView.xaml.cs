/*
 * Code-behind for the advanced history view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class HistoryAdvancedView : UserControl
{
    public HistoryAdvancedView() => InitializeComponent();
}
