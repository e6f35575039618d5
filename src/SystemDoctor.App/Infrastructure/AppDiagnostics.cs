namespace SystemDoctor.App.Infrastructure;

public static class AppDiagnostics
{
    private static AppDiagnosticLog? log;

    public static void Open(AppDiagnosticLog opened) => log = opened;

    /// <summary>
    /// Writes made before Open, or with no log opened, are dropped without error.
    /// </summary>
    public static void Write(string stage, string detail) => log?.Write(stage, detail);
}
