namespace SystemDoctor.App.Services;

// Shell helpers the pages call (open a Windows tool, relaunch elevated); each job adds the members it uses.
public static class DesktopShellService
{
}
