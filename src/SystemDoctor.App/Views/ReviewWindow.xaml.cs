/*
 * Modal confirmation dialog for a cleanup plan. It binds a size and file-count summary, a warning
 * that depends on whether the plan is partial, and the candidate paths, and it confirms only once
 * the acknowledgment box is checked.
 */
#nullable enable
using System.Linq;
using System.Windows;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.App.Views;

public partial class ReviewWindow : Window
{
	public ReviewWindow(CleanupPlan plan)
	{
		InitializeComponent();
		WindowSizing.Attach(this, 620, 690, 540, 570);
		DataContext = new
		{
			Title = $"{ByteSize.Format(plan.TotalBytes)} in {plan.Candidates.Count:N0} files",
			Description = plan.IsPartial ? "This plan is incomplete. Estimate before cleaning." : "These files will be deleted permanently.",
			Paths = plan.Candidates.Select(c => c.Path).ToArray()
		};
	}

	private void CleanClick(object sender, RoutedEventArgs e)
	{
		// Setting DialogResult closes the dialog, while an unchecked box leaves it open.
		if (Acknowledgment.IsChecked == true)
			DialogResult = true;
	}
}
