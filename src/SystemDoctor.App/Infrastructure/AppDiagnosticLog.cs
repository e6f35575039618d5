/*
 * Appends diagnostic records, one JSON object per line, to a new log file in the given folder.
 * Each write runs under one lock and is flushed to disk before the next write can start, and any
 * failure during a write is ignored.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace SystemDoctor.App.Infrastructure;

[SupportedOSPlatform("windows")]
public sealed class AppDiagnosticLog : IDisposable
{
    private readonly string path;
    private readonly FileStream stream;
    private long written;
    private readonly object gate = new();

    public AppDiagnosticLog(string folder)
    {
        Directory.CreateDirectory(folder);
        path = Path.Combine(folder, $"SystemDoctor-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}-{Guid.NewGuid():N}.log");
        // CreateNew throws if the file already exists, and the timestamp, process id and GUID in
        // the name keep that unlikely. FileShare.Read lets other readers open the log while it is
        // held.
        stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
    }

    public string PathName => path;

    public void Write(string stage, string detail)
    {
        try
        {
            lock (gate)
            {
                // The 1 MiB cap is checked before writing, so the last accepted record can carry
                // the file past the cap by up to one record.
                if (written > 1048576) { return; }
                string line = JsonSerializer.Serialize(new
                {
                    UtcTime = DateTime.UtcNow,
                    ProcessId = Environment.ProcessId,
                    Stage = stage,
                    Detail = detail.Length <= 32000 ? detail : detail[..32000]
                }) + Environment.NewLine;
                byte[] bytes = Encoding.UTF8.GetBytes(line);
                stream.Write(bytes);
                stream.Flush(true);
                written += bytes.Length;
            }
        }
        catch { /* Logging must never obscure the failure it records. */ }
    }

    public void Dispose() { lock (gate) { stream.Dispose(); } }
}
