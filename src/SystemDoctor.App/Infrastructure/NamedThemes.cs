using System.Windows;
using System.Windows.Media;

namespace SystemDoctor.App.Infrastructure;

// The named colour palettes of AppearanceCatalog; each fills the brush keys of the Light or Dark theme it starts from.
public static class NamedThemes
{
    /// <summary>
    /// Light picks the base theme to start from. Colours are hex strings; a malformed one throws
    /// from ColorConverter when Fill runs.
    /// </summary>
    public sealed record Palette(bool Light, string Background, string Surface, string Text, string Border);

    /// <summary>
    /// Keys are the palette names, matched case-sensitively.
    /// </summary>
    public static IReadOnlyDictionary<string, Palette> Palettes { get; } = new Dictionary<string, Palette>
    {
        ["Graphite"] = new(false, "#202124", "#2D2E31", "#E8EAED", "#5F6368"),
        ["Ocean"] = new(false, "#0B2239", "#12314F", "#E3F2FD", "#2E5C8A"),
        ["Forest"] = new(false, "#14241A", "#1D3426", "#E6F4EA", "#3C6E4F"),
        ["Sunset"] = new(true, "#FFF3E8", "#FFE2CC", "#3E2418", "#E0A57E"),
        ["Rose"] = new(true, "#FFF0F3", "#FBDDE4", "#3D1A24", "#D99AAB"),
        ["Sand"] = new(true, "#F7F1E3", "#EDE3CC", "#3A3226", "#C8B68E"),
        ["Midnight"] = new(false, "#0D1117", "#161B22", "#C9D1D9", "#30363D"),
        ["Mint"] = new(true, "#EEFAF4", "#D6F2E4", "#16372A", "#8CCBAE"),
        ["Lavender"] = new(true, "#F5F0FF", "#E6DCFA", "#2B2140", "#B3A0DD"),
    };

    public static void Fill(ResourceDictionary dictionary, Palette palette)
    {
        // Only these four keys are replaced; every other brush keeps the base theme's value. Each
        // key must match the resource name used in XAML exactly, "Border" included.
        foreach (var (key, color) in new[] { ("WindowBackgroundBrush", palette.Background), ("SurfaceBrush", palette.Surface), ("TextBrush", palette.Text), ("Border", palette.Border) })
            dictionary[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
