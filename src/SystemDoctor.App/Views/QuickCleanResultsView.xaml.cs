using System.Windows.Controls; namespace SystemDoctor.App.Views; public partial class QuickCleanResultsView : UserControl { public QuickCleanResultsView() => InitializeComponent(); }
