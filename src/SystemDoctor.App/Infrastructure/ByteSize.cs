namespace SystemDoctor.App.Infrastructure;

public static class ByteSize
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    public static string Format(long bytes)
    {
        double value = bytes;
        var unit = 0;
        // Stops at TB, however large the value. 1536 gives "1.5 KB". Negative sizes scale by
        // magnitude.
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1) { value /= 1024; unit++; }
        // Below 1024 the exact count is shown with group separators, e.g. "1,023 B".
        return unit == 0 ? $"{bytes:N0} B" : $"{value:N1} {Units[unit]}";
    }
}
