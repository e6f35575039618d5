using System.Windows;

namespace SystemDoctor.App.Infrastructure;

public static class MaximizedWorkArea
{
    // A chrome-less window covers the taskbar when maximized; bound it to the work area.
    public static void Attach(Window window)
    {
        void Fit(object? sender, EventArgs e)
        {
            var maximized = window.WindowState == WindowState.Maximized;
            // Infinity lifts the cap again once the window is restored.
            window.MaxWidth = maximized ? SystemParameters.WorkArea.Width : double.PositiveInfinity;
            window.MaxHeight = maximized ? SystemParameters.WorkArea.Height : double.PositiveInfinity;
        }
        window.StateChanged += Fit;
        // Runs once now, so a window that is already maximized is bounded too.
        Fit(window, EventArgs.Empty);
    }
}
