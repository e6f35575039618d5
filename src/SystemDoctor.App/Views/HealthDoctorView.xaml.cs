/*
 * Code-behind for the health doctor user control; it only loads its markup.
 */
using System.Windows.Controls;

namespace SystemDoctor.App.Views;

public partial class HealthDoctorView : UserControl
{
    public HealthDoctorView()
    {
        InitializeComponent();
    }
}
