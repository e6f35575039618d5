/*
 * Confirmation dialog for service changes, shared by disable plans and restore plans. Each public
 * constructor turns its plan into ReviewData with one Change row per service, then chains to the
 * private constructor, which binds that data. Confirming requires the acknowledgment box, as in
 * the cleanup review.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.App.ViewModels;
using SystemDoctor.Core.Services;

namespace SystemDoctor.App.Views;

public partial class ServiceReviewWindow : Window
{
    /// <summary>
    /// One review row, where Before and After are display labels for service settings and Impact
    /// holds whichever policy text the caller chose.
    /// </summary>
    private sealed record Change(string Name, string Before, string After, string Impact);
    private sealed record ReviewData(string Title, string Description, string Acknowledgment, string Action, IReadOnlyList<Change> Changes);

    /// <summary>
    /// Disable rows compare each service's current settings with the fixed Disabled and Stopped
    /// target and show the policy's impact text.
    /// </summary>
    public ServiceReviewWindow(ServiceDisablePlan plan) : this(new ReviewData("Review service changes", "Each selected service is set to Disabled and stopped. The original values are saved first.", "I understand these service changes may affect Windows behavior.", "Disable", plan.Services.Select(service =>
        new Change($"{service.DisplayName} ({service.Name})", ServiceLabels.Settings(service), $"{Strings.ServiceStartDisabled} · {Strings.StatusStopped}", ServiceSafetyPolicy.Evaluate(service).Impact)).ToArray()))
    {
    }

    /// <summary>
    /// Restore rows go from the state the plan expects now to the saved original, and the last
    /// column carries the policy's purpose text rather than its impact.
    /// </summary>
    public ServiceReviewWindow(ServiceRestorePlan plan) : this(new ReviewData("Review service restoration", "Each reviewed service returns to the exact startup type, delayed start and running state saved before it was disabled.", "I understand these service settings will be compared and restored exactly as reviewed.", "Restore settings", plan.Items.Select(item =>
        new Change($"{item.Original.DisplayName} ({item.Original.Name})", ServiceLabels.Settings(item.ExpectedCurrent), ServiceLabels.Settings(item.Original), ServiceSafetyPolicy.Evaluate(item.Original).Purpose)).ToArray()))
    {
    }

    private ServiceReviewWindow(ReviewData data)
    {
        InitializeComponent();
        DataContext = data;
		WindowSizing.Attach(this, 680, 690, 550, 360);
	}

    private void ConfirmClick(object sender, RoutedEventArgs args)
    {
        // Without the check the click does nothing and the dialog stays open.
        if (Acknowledgment.IsChecked == true)
            DialogResult = true;
    }
}
