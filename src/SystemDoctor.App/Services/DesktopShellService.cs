using System.ComponentModel;
using System.Diagnostics;
using SystemDoctor.Windows;

namespace SystemDoctor.App.Services;

// Shell helpers the pages call (open a Windows tool, relaunch elevated).
public static class DesktopShellService
{
    // Starts this app again as administrator, straight into one admin window (see WindowLaunchContext); the caller
    // keeps running. False when the user declines the UAC prompt (ERROR_CANCELLED).
    public static bool RunAsAdministrator(string window)
    {
        // The runas verb works only with UseShellExecute. The process handle is disposed at once
        // because nothing waits on it. Win32 errors other than 1223 propagate to the caller.
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, WindowLaunchContext.Arguments(window)) { UseShellExecute = true, Verb = "runas" })?.Dispose(); return true; }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) { return false; }
    }
    // Opens the Windows Services console (services.msc).
    public static void OpenWindowsServices() => Process.Start(new ProcessStartInfo("services.msc") { UseShellExecute = true })?.Dispose();
}
