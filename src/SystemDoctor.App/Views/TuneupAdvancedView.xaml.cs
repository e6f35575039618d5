/*
 * Code-behind that only loads this view's XAML markup.
 */
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class TuneupAdvancedView
{
    public TuneupAdvancedView()
    {
        InitializeComponent();
    }
}
