/*
 * Keeps the selected finding scrolled into view in its grid.
 */
using System.Windows.Controls;
using System.Windows.Threading;

namespace SystemDoctor.App.Views;

public partial class ShortcutsView
{
    public ShortcutsView()
    {
        InitializeComponent();
    }

    private void OnFindingSelectionChanged(
        Object sender,
        SelectionChangedEventArgs e)
    {
        DataGrid? grid = sender as DataGrid;

        if (grid is null)
        {
            return;
        }
        Object? selected = grid.SelectedItem;

        if (selected is null)
        {
            return;
        }
        // Scrolling is queued at Loaded priority so it runs after the selection change has been
        // laid out.
        grid.Dispatcher.InvokeAsync(() => grid.ScrollIntoView(selected), DispatcherPriority.Loaded);
    }
}
