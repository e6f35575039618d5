/*
 * Code-behind that loads this view's XAML layout and hides the scan banner whenever the view is
 * under 500 units tall.
 */
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class CleanupView : UserControl
{
    public CleanupView()
    {
        InitializeComponent();
        SizeChanged += (_, _) =>
            ScanBanner.Visibility = ActualHeight < 500
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
    }
}
