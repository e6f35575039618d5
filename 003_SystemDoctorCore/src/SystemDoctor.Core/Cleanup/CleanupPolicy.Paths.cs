namespace SystemDoctor.Core.Cleanup;

public static partial class CleanupPolicy
{
    public static bool IsWithin(string path, string root)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        return full.Length > parent.Length && full.StartsWith(parent, StringComparison.OrdinalIgnoreCase) && (Path.EndsInDirectorySeparator(parent) ||
            full[parent.Length] == Path.DirectorySeparatorChar || full[parent.Length] == Path.AltDirectorySeparatorChar);
    }

    public static bool IsExcluded(string path, IEnumerable<string> exclusions) =>
        exclusions.Any(x => !string.IsNullOrWhiteSpace(x) &&
            (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(x)), StringComparison.OrdinalIgnoreCase) || IsWithin(path, x)));
}
