namespace SystemDoctor.Windows.Cleanup;

public static partial class KnownCleanupLocations
{
    // Profile folders directly below a browser data folder; links are not followed.
    static IEnumerable<string> ChildDirectories(string path) =>
        Directory.EnumerateDirectories(path, "*", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint });
}
