/*
 * Code-behind that only loads this view's XAML markup.
 */
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class ServicesAdvancedView
{
    public ServicesAdvancedView()
    {
        InitializeComponent();
    }
}
