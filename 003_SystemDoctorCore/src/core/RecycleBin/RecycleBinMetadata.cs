using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace SystemDoctor.Core.RecycleBin;

public sealed record RecycleBinMetadata(string OriginalPath, long Size, DateTime DeletedUtc)
{
    public const int MaximumBytes = 65_536 + 28;
}
