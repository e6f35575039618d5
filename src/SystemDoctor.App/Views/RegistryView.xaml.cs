/*
 * Code-behind that loads the registry view's XAML layout and switches it between compact and
 * normal density on every resize. Below 500 units of height it hides the subtitle, shrinks
 * padding, margins and the title font (28 to 23), and makes the access text a single line trimmed
 * with an ellipsis instead of wrapping.
 */
using System.Windows.Controls;
using System.Windows;

namespace SystemDoctor.App.Views;

public partial class RegistryView : UserControl
{
    public RegistryView()
    {
        InitializeComponent();
        SizeChanged += (_, _) =>
        {
            var compact = ActualHeight < 500;
            PageSubtitle.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            AccessBanner.Padding = new Thickness(compact ? 6 : 14);
            AccessText.TextWrapping = compact ? TextWrapping.NoWrap : TextWrapping.Wrap;
            AccessText.TextTrimming = compact ? TextTrimming.CharacterEllipsis : TextTrimming.None;
            AccessArea.Margin = new Thickness(0, 0, 0, compact ? 5 : 14);
            FilterArea.Margin = new Thickness(0, 0, 0, compact ? 4 : 10);
            RegistryTitle.FontSize = compact ? 23 : 28;
            PageHeader.Margin = new Thickness(0, 0, 0, compact ? 4 : 16);
            // The local status line is hidden only when the view is compact and its Tag equals the
            // string "Local". Otherwise it stays visible.
            LocalStatus.Visibility = compact && Equals(Tag, "Local") ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            ReviewContent.Margin = new Thickness(0, compact ? 8 : 15, 0, 0);
            // NaN restores automatic height, so outside compact mode both inputs size to their
            // content rather than being fixed at 28.
            CategoryFilter.Height = SearchField.Height = compact ? 28 : double.NaN;
            SearchField.Padding = new Thickness(9, compact ? 3 : 9, 9, compact ? 3 : 9);
        };
    }
}
