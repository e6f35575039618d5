using System.Windows.Controls; namespace SystemDoctor.App.Views; public partial class RecentHistoryView : UserControl { public RecentHistoryView() => InitializeComponent(); }
