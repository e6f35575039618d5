namespace SystemDoctor.App.Services;

// Shell helpers the pages call (open a Windows tool, relaunch elevated); each job adds the members it uses.
public static class DesktopShellService
{
    // Opens the Windows Services console (services.msc).
    public static void OpenWindowsServices() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("services.msc") { UseShellExecute = true })?.Dispose();
}
