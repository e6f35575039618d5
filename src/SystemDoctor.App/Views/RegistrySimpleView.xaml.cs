/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
#nullable enable
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class RegistrySimpleView : UserControl
{
    public RegistrySimpleView()
    {
        InitializeComponent();
    }
}
