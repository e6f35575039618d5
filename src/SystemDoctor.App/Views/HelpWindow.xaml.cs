/*
 * Help window that binds a fresh HelpViewModel and scrolls the detail pane back to the top
 * whenever the selected topic changes.
 */
using System.Windows;
using System.Windows.Controls;
using SystemDoctor.App.ViewModels;
using WindowSizing = SystemDoctor.App.Infrastructure.WindowSizing;

namespace SystemDoctor.App.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        DataContext = new HelpViewModel();
        WindowSizing.Attach(this, 1120, 800, 720, 470);
    }

    /// <summary>
    /// The null check skips scrolling while DetailScroll is not yet set.
    /// </summary>
    private void TopicChanged(object sender, SelectionChangedEventArgs e) => DetailScroll?.ScrollToTop();
    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
