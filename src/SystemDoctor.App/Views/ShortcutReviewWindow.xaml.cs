/*
 * Confirmation dialog shown before shortcuts are removed or restored. Each public constructor
 * turns its input into a ReviewData record holding the texts and the list of files. The private
 * constructor sets that record as the window's DataContext so the XAML can display it. Confirming
 * only closes the dialog once the acknowledgment box is ticked.
 */
using System.Windows;

using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Shortcuts;

namespace SystemDoctor.App.Views;

public partial class ShortcutReviewWindow
{
    /// <summary>
    /// Each candidate is listed as its path, then an arrow, then the target it points to.
    /// </summary>
    public ShortcutReviewWindow(
        ShortcutPlan plan)
        : this(new ReviewData(
            "Review shortcut removal",
            $"{plan.Candidates.Count} shortcut(s) will be removed.",
            "Each shortcut below points to a file that no longer exists. An exact copy of each is saved first and can be restored from the backups list.",
            "I reviewed these shortcuts and want them removed after a backup.",
            "Remove",
            plan.Candidates.Select(candidate => candidate.Path + " → " + candidate.Target).ToArray()))
    {
    }

    /// <summary>
    /// Only each backup's original path is listed, because that is where it gets written back.
    /// </summary>
    public ShortcutReviewWindow(
        IReadOnlyList<ShortcutBackup> backups)
        : this(new ReviewData(
            "Review shortcut restore",
            $"{backups.Count} shortcut(s) will be restored.",
            "Each saved shortcut is written back to its original place. A place that already holds a file is left as it is.",
            "I reviewed these shortcuts and want them restored.",
            "Restore",
            backups.Select(backup => backup.OriginalPath).ToArray()))
    {
    }

    private ShortcutReviewWindow(
        ShortcutReviewWindow.ReviewData data)
    {
        InitializeComponent();

        DataContext = data;

        WindowSizing.Attach(
            this,
            maxWidth: 650,
            maxHeight: 650,
            minWidth: 540,
            minHeight: 360);
    }

    private void ConfirmClick(
        object sender,
        RoutedEventArgs args)
    {
        // A null check state counts as unchecked, so the click does nothing until the box is
        // ticked.
        if (!(Acknowledgment.IsChecked ?? false))
        {
            return;
        }

        // Setting DialogResult closes the dialog, and ShowDialog returns true to the caller.
        DialogResult = true;
    }

    private sealed record ReviewData(
        string Title,
        string Summary,
        string Description,
        string Acknowledgment,
        string Action,
        IReadOnlyList<string> Files);
}
