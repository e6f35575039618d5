/*
 * Code-behind that only loads this view's XAML-defined layout.
 */
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class ShortcutBackupsView : UserControl
{
    public ShortcutBackupsView()
    {
        InitializeComponent();
    }
}
