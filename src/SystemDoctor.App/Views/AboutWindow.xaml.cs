/*
 * Shows the assembly version and a website link; the link opens through the shell, and a launch
 * failure is shown in the status text instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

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

    private void WebsiteNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marked handled so the event routes no further; the shell launch below does the opening.
        e.Handled = true;
        // A successful launch clears any earlier error message.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); WebsiteStatus.Text = ""; }
        catch (Win32Exception exception) { WebsiteStatus.Text = "The website could not be opened: " + exception.Message; }
    }
}
