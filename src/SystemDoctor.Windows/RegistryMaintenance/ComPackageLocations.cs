/*
 * Runs Windows PowerShell hidden to list the package store path of each Appx package volume, then
 * turns its JSON output into a checked, deduplicated list of full paths. Read starts the process
 * with the script as an encoded command, waits up to ten seconds and passes standard output to
 * Parse. Parse accepts either one JSON value or an array, and reports every rejection, bad JSON
 * included, as an IOException.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>Reads package-volume locations.</summary>
internal static class ComPackageLocations
{
    internal static IReadOnlyList<string> Read()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        ReadOnlySpan<string> pathParts =
        [
            windows,
            "System32",
            "WindowsPowerShell",
            "v1.0",
            "powershell.exe"
        ];
        // The executable path is built from the Windows folder, so no PATH lookup is involved.
        ProcessStartInfo startInfo = new(Path.Combine(pathParts))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        // EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode. The script
        // switches console output to UTF-8 without a BOM to match StandardOutputEncoding. It loads
        // the Appx module from $PSHOME and calls the module-qualified cmdlet.
        string[] arguments =
        [
            "-NoProfile",
            "-NonInteractive",
            "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(
                "[Console]::OutputEncoding=New-Object System.Text.UTF8Encoding($false); " +
                "$ErrorActionPreference='Stop'; " +
                "Import-Module ($PSHOME + '\\Modules\\Appx\\Appx.psd1') -ErrorAction Stop; " +
                "@(Appx\\Get-AppxVolume -ErrorAction Stop | ForEach-Object {$_.PackageStorePath}) | ConvertTo-Json -Compress"))
        ];
        // ArgumentList quotes each entry on its own, so the Base64 text is passed as one argument.
        foreach (var value in arguments)
        {
            startInfo.ArgumentList.Add(value);
        }
        using var process = Process.Start(startInfo) ??
            throw new IOException("Could not start Get-AppxVolume.");
        // Both pipes are drained at the same time, before waiting, so a full stderr buffer cannot
        // stall the child while stdout is being read.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        // After 10,000 ms the whole process tree is killed and the call fails.
        if (!process.WaitForExit(10_000))
        {
            process.Kill(true);
            throw new IOException("Get-AppxVolume did not complete.");
        }
        var output = outputTask.GetAwaiter().GetResult();
        // Error text is awaited only so the read completes. Its content is discarded.
        errorTask.GetAwaiter().GetResult();
        // A zero exit code is not enough: output longer than 65,536 characters is also refused.
        if (process.ExitCode != 0 || output.Length > 65_536)
        {
            throw new IOException("Get-AppxVolume failed without bounded output.");
        }
        return Parse(output);
    }

    internal static IReadOnlyList<string> Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            JsonElement[] values;
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                // A lone value such as "D:\\Store" is wrapped so it is checked like a one-element
                // array.
                values = [document.RootElement];
            }
            else
            {
                values = document.RootElement.EnumerateArray().ToArray();
            }
            // Both an empty array and one with more than 64 entries end up here.
            if (values.Length is 0 or > 64)
            {
                throw new IOException("Too many package volume paths.");
            }
            // Non-string elements become null, which the next check rejects.
            var strings = values.Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() : null).ToArray();
            // For example, "D:\WindowsApps" passes, "WindowsApps" fails as not fully qualified,
            // and "\\server\share" fails on its leading backslashes.
            if (strings.Any(p => string.IsNullOrWhiteSpace(p) || p!.Length > 4096 ||
                !Path.IsPathFullyQualified(p) || p.StartsWith("\\\\") ||
                p.Any(char.IsControl)))
            {
                throw new IOException("Package volume path is unsafe.");
            }
            // GetFullPath normalizes the paths, so "C:\A\..\B" becomes "C:\B". Case-insensitive
            // Distinct then merges "C:\X" and "c:\x" into one entry.
            return strings.Select(p => Path.GetFullPath(p!)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch (JsonException exception)
        {
            // Invalid or empty JSON is rethrown as IOException, so callers handle a single
            // exception type.
            throw new IOException("Package volume paths are invalid.", exception);
        }
    }
}
