using SystemDoctor.Core.Storage;

namespace SystemDoctor.Windows;

// How this process was started: the appearance to start in and the anchor, the one admin window to open instead of
// the main window. The elevated relaunch passes both, so that window opens alone, in the caller's appearance.
public static class WindowLaunchContext
{
    /// <summary>
    /// Either part is null when the argument is absent or empty.
    /// </summary>
    public sealed record Hint(string? Appearance, string? Anchor);

    public static string? Appearance { get; set; }
    public static string? Anchor { get; set; }

    public static Hint Parse(IReadOnlyList<string> args)
    {
        // The last occurrence wins, e.g. "--appearance=Dark --appearance=Light" gives "Light". A
        // bare "--window=" gives null.
        string? Value(string name) => args.LastOrDefault(a => a.StartsWith(name, StringComparison.Ordinal))?[name.Length..] is { Length: > 0 } value ? value : null;
        var appearance = Value("--appearance=");
        // An unsupported appearance is dropped. The anchor is passed through unchecked.
        return new(AppearanceCatalog.IsSupported(appearance!) ? appearance : null, Value("--window="));
    }

    /// <summary>
    /// With no Appearance set, this yields "--appearance=", which Parse reads back as null.
    /// </summary>
    public static string Arguments(string anchor) => $"--appearance={Appearance} --window={anchor}";
}
