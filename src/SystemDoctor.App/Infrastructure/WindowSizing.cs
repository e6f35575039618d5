using System.Windows;

namespace SystemDoctor.App.Infrastructure;

public static class WindowSizing
{
    // Fits the window's first size to the work area, between its minimum and maximum.
    public static void Attach(Window window, double maxWidth, double maxHeight, double minWidth, double minHeight)
    {
        var area = SystemParameters.WorkArea;
        // The minimum is clamped to the screen, so a small display never forces a window larger
        // than itself.
        window.MinWidth = Math.Min(minWidth, area.Width);
        window.MinHeight = Math.Min(minHeight, area.Height);
        // Example: on a 1920-wide area, min(1280, 1728) gives 1280. On a 1280-wide area, min(1280,
        // 1152) gives 1152, which stays above the 960 minimum.
        window.Width = Math.Max(window.MinWidth, Math.Min(maxWidth, area.Width * 0.9));
        window.Height = Math.Max(window.MinHeight, Math.Min(maxHeight, area.Height * 0.9));
    }
}
