/*
 * Installs the application theme. Launch arguments supply an appearance hint and a window anchor.
 * Apply maps an appearance name to light or dark, using a named palette's flag or, for "System",
 * the Windows AppsUseLightTheme setting, and swaps the first merged resource dictionary for that
 * theme's file.
 */
using System.Windows;
using Microsoft.Win32;
using SystemDoctor.Core.Storage;
using SystemDoctor.Windows;

namespace SystemDoctor.App.Infrastructure;

public static class ThemeManager
{
    private static string? startupAppearance;
    public static void ConfigureStartup(IReadOnlyList<string> args)
    {
        var hint = WindowLaunchContext.Parse(args);
        startupAppearance = hint.Appearance;
        WindowLaunchContext.Anchor = hint.Anchor;
    }
    public static void ApplyStartup(string fallback)
    {
        Apply(startupAppearance ?? fallback);
    }
    public static void Apply(string appearance)
    {
        if (!AppearanceCatalog.IsSupported(appearance))
            throw new ArgumentException(string.Empty, nameof(appearance));
        appearance = AppearanceCatalog.Normalize(appearance);
        NamedThemes.Palettes.TryGetValue(appearance, out var palette);
        var dark = appearance == "Dark";
        if (palette is not null)
            dark = palette.Light == false;
        // A registry value of 0 means dark. A missing key or value gives light, and denied access
        // keeps the earlier result.
        if (appearance == "System")
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                dark = key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
            catch (System.Security.SecurityException)
            {
            }
        WindowLaunchContext.Appearance = appearance == "System"
            ? dark ? "Dark" : "Light" : appearance;
        var resources = Application.Current.Resources.MergedDictionaries;
        var dictionary = new ResourceDictionary
        {
            Source = new Uri($"/SystemDoctor;component/Themes/{(dark ? "Dark" : "Light")}Theme.xaml",
                UriKind.Relative)
        };
        if (palette is not null)
            NamedThemes.Fill(dictionary, palette);
        // Replacing slot 0 swaps themes without growing the merged list.
        if (resources.Count > 0) resources[0] = dictionary;
        else resources.Add(dictionary);
    }
}
