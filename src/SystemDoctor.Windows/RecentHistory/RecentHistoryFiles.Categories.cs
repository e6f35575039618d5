using SystemDoctor.Core.FileTools;

namespace SystemDoctor.Windows.RecentHistory;

public sealed partial class RecentHistoryFiles
{
    /// <summary>The category whose root folder directly holds the file; folder settings and temporary files belong to none.</summary>
    HistoryFileCategory? CategoryFor(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return null;
        var full = FileAccessPolicy.Normalize(path);
        var name = Path.GetFileName(full);
        if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return null;
        var parent = Path.GetDirectoryName(full);
        foreach (var (category, folders) in roots)
            if (folders.Contains(parent, StringComparer.OrdinalIgnoreCase)) return category;
        return null;
    }
}
