using System.Windows.Controls; namespace SystemDoctor.App.Views; public partial class PerformanceDoctorView : UserControl { public PerformanceDoctorView() => InitializeComponent(); }
