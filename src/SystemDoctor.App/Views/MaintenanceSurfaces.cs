/*
 * Two WPF windows for reviewing and running maintenance. MaintenanceWindow binds a
 * MaintenanceViewModel and gives it a ConfirmReview callback that shows MaintenanceReviewWindow
 * modally. The callback returns the dialog's MaintenanceConsent when the dialog is accepted, and
 * null otherwise. The callback is detached on close, and the model is disposed only when the
 * window owns it. Closing while the model is busy goes through a CloseGate, which can cancel the
 * close and stop the running work.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.Maintenance;
namespace SystemDoctor.App.Views; public partial class MaintenanceReviewWindow : Window {
    /// <summary>
    /// Each candidate becomes a two-line entry: its path, then its formatted size and category id.
    /// The scope note is the shell note for UserCaches, the shared note for SystemCleanup, and the
    /// user note for any other scope.
    /// </summary>
    readonly bool requiresShell; readonly string[] files; readonly string scopeNote; public MaintenanceReviewWindow(MaintenanceReview review) { requiresShell = review.Scope == MaintenanceScope.UserCaches; files = review.Plan.Candidates.Select(c => string.Concat(c.Path, "\n", ByteSize.Format(c.Stamp.Length), "  ", c.CategoryId)).ToArray(); scopeNote = requiresShell ? Strings.MaintenanceScopeShell : review.Scope == MaintenanceScope.SystemCleanup ? Strings.MaintenanceScopeShared : Strings.MaintenanceScopeUser; InitializeComponent(); WindowSizing.Attach(this, 730, 730, 590, 430); DataContext = new { Summary = $"{review.Plan.Candidates.Count} {Strings.MaintenanceItems} • {ByteSize.Format(review.Plan.TotalBytes)}", RequiresShell = requiresShell, ScopeNote = scopeNote, Files = files }; }
    public MaintenanceConsent? Consent { get; private set; }
    /// <summary>
    /// Repeats the ConsentChanged check, so Consent is set only when Permanent is checked and, for
    /// the UserCaches scope, RestartShell is checked too.
    /// </summary>
    void ApplyClick(object sender, RoutedEventArgs e) { if (!Permanent.IsChecked.GetValueOrDefault() || (requiresShell && RestartShell.IsChecked != true)) { return; } Consent = new(Permanent.IsChecked == true, requiresShell); DialogResult = true; }
    void ConsentChanged(object sender, RoutedEventArgs e) { AcceptButton.IsEnabled = Permanent.IsChecked == true && (!requiresShell || RestartShell.IsChecked == true); }
    /// <summary>
    /// Returns early while FilesList is still null. Below 430 pixels the scope description is
    /// hidden, so the note is shown as the first list item instead.
    /// </summary>
    void ContentSizeChanged(object sender, SizeChangedEventArgs e) { if (FilesList is null) { return; } bool compact = e.NewSize.Height < 430; Heading.FontSize = compact ? 22 : 30; SummaryLabel.FontSize = compact ? 16 : 18; ScopeDescription.Visibility = compact ? Visibility.Collapsed : Visibility.Visible; FilesList.ItemsSource = compact ? new[] { scopeNote }.Concat(files).ToArray() : files; } }
public partial class MaintenanceWindow : Window { readonly MaintenanceViewModel model; readonly CloseGate closeGate = new(); public MaintenanceWindow(MaintenanceViewModel model, bool ownsModel = false) { InitializeComponent(); this.model = model; DataContext = model; WindowSizing.Attach(this, 940, 820, 720, 510); model.ConfirmReview = review => { var dialog = new MaintenanceReviewWindow(review) { Owner = this }; return Task.FromResult(dialog.ShowDialog() == true ? dialog.Consent : null); }; Loaded += async (_, _) => { try { model.RefreshReadiness(); await model.RefreshHistoryAsync(); } catch (Exception ex) { model.Error(ex); } }; Closed += (_, _) => { model.ConfirmReview = null; if (ownsModel) { model.Dispose(); } }; }
    protected override async void OnClosing(CancelEventArgs e) {
        var decision = closeGate.Request(model.IsBusy);
        if (decision.CancelClose) {
            e.Cancel = true;
            if (decision.BeginStop) {
                model.CancelCommand.Execute(null);
                // Polls every 50 ms until the cancelled work ends. The window then closes again,
                // and the gate is asked once more with the model idle.
                while (model.IsBusy) { await Task.Delay(50); }
                Close();
            }
        } else {
            base.OnClosing(e);
        }
    }
}
