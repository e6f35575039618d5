using System.Windows;

namespace SystemDoctor.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionLabel.Text = "v" + typeof(AboutWindow).Assembly.GetName().Version;
        Infrastructure.WindowSizing.Attach(this, 540, 520, 420, 360);
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
