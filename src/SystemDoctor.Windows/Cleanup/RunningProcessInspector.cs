namespace SystemDoctor.Windows.Cleanup;

using System.Diagnostics;
using SystemDoctor.Core.Cleanup;

/// <summary>Detects whether any named process is running; its presence forces Skipped.</summary>
public sealed class RunningProcessInspector : IProcessInspector
{
    /// <summary>
    /// Empty input yields false; the first name with a running process ends the search.
    /// </summary>
    public bool IsAnyRunning(IEnumerable<string> names)
    {
        foreach (var name in names)
        {
            var processes = Process.GetProcessesByName(name);
            try
            {
                if (processes.Length > 0)
                {
                    return true;
                }
            }
            finally
            {
                // Disposes every Process, even on the early return, to release their handles.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        return false;
    }
}
