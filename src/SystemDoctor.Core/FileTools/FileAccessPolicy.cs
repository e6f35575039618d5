/*
 * Validation helpers for file operations. They throw instead of returning false, so a caller
 * continues only when every check passes. ValidatePath enforces local canonical form and checks
 * each name component with ValidateLeaf. It also keeps paths away from exclusions and protected
 * roots, using the normalized comparisons of WithinOrEqual. RequireCurrent limits a reviewed plan
 * to the instance that was issued and to a ten-minute window.
 */
namespace SystemDoctor.Core.FileTools;
public sealed record FileAccessResult(FileAccessState State, string Message, FileAccessRecord? Record = null);

public static class FileAccessPolicy
{
    /// <summary>
    /// This throws unless every metadata indicator is zero or false.
    /// </summary>
    public static void ValidateDirectoryMetadata(uint caseFlags, uint eaSize, bool objectId, bool alternateName)
    {
        if (caseFlags != 0 || eaSize > 0 || objectId || alternateName)
            throw new IOException("Unsafe directory metadata; refusing whole-directory operation.");
    }

    /// <summary>
    /// Trailing separators are removed, so C:\A\ and C:\A normalize to the same string.
    /// </summary>
    public static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    public static bool WithinOrEqual(string path, string root)
        => string.Equals(Normalize(path), Normalize(root), StringComparison.OrdinalIgnoreCase)
           || Cleanup.CleanupPolicy.IsWithin(path, root);

    /// <summary>
    /// Reserved names are tested only on the text before the first dot. So nul.txt and COM1.log are
    /// rejected, while COM0 and CONSOLE pass.
    /// </summary>
    public static void ValidateLeaf(string leaf)
    {
        if (string.IsNullOrWhiteSpace(leaf) || leaf.Length > 240 || leaf is "." or ".." ||
            leaf.EndsWith('.') || leaf.EndsWith(' ') || leaf.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            leaf.Contains('/') || leaf.Contains('\\'))
            throw new ArgumentException("Unsafe file-name component.");
        var name = leaf.Split('.')[0].ToUpperInvariant();
        if (name is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
            (name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && "123456789".Contains(name[3])))
            throw new ArgumentException("Reserved device name.");
    }

    public static readonly TimeSpan PlanLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Refuses a reviewed plan that this service did not issue, issued differently, or issued too long ago.</summary>
    public static void RequireCurrent(FileAccessPlan plan, FileAccessPlan? issued, DateTime nowUtc)
    {
        // Unlike the cleanup engine's one-minute tolerance, any future creation time is rejected
        // here.
        if (issued is null || issued != plan || plan.CreatedUtc > nowUtc || nowUtc - plan.CreatedUtc > PlanLifetime)
            throw new InvalidOperationException("The reviewed plan is no longer current; diagnose the item again.");
    }

    /// <summary>
    /// The checks run in order: form, filesystem root, each component, canonical form, then the
    /// protected lists.
    /// </summary>
    public static void ValidatePath(string path, IReadOnlyList<string> exclusions, IReadOnlyList<string> protectedRoots)
    {
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Only absolute local canonical Windows paths are allowed.");
        if (path.Length > 3000 || path.IndexOf(':', 2) >= 0 || path.Contains('/'))
            throw new ArgumentException("Only absolute local canonical Windows paths are allowed.");
        var full = Normalize(path);
        var root = Path.GetPathRoot(full);
        if (full == Normalize(root!))
            throw new UnauthorizedAccessException("Refusing to use a filesystem root.");
        // After the root prefix, such as C:\ with length 3, each backslash-separated component
        // must be a valid leaf.
        foreach (var c in full[root!.Length..].Split('\\'))
            ValidateLeaf(c);
        // Inputs that only normalization could fix are refused. A trailing separator or a ..
        // segment makes the path differ from its normalized form.
        if (!string.Equals(path, full, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Path was not canonical.");
        // The check runs in both directions: protecting C:\Data\Keep refuses C:\Data\Keep\x and
        // also its ancestor C:\Data.
        if (exclusions.Any(x => WithinOrEqual(full, x) || WithinOrEqual(x, full)))
            throw new UnauthorizedAccessException("Path is explicitly protected by Safety settings.");
        if (protectedRoots.Any(x => WithinOrEqual(full, x) || WithinOrEqual(x, full)))
            throw new UnauthorizedAccessException("Path is explicitly protected by Safety settings.");
    }
}
