using System.Windows;

using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Shortcuts;

namespace SystemDoctor.App.Views;

public partial class ShortcutReviewWindow
{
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
        if (!(Acknowledgment.IsChecked ?? false))
        {
            return;
        }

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
