using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace SystemDoctor.Core.RecycleBin;

public sealed record RecycleBinMetadata(string OriginalPath, long Size, DateTime DeletedUtc)
{
    /// <summary>
    /// Upper bound on input size, checked before any field is read; 28 is the fixed header length
    /// that precedes the path.
    /// </summary>
    public const int MaximumBytes = 65_536 + 28;

    /// <summary>A version 2 <c>$I</c> file: header, size, deletion FILETIME, path length in characters (with its terminator), UTF-16 path.</summary>
    public static RecycleBinMetadata Parse(byte[] data)
    {
        if (data.Length < 28 || data.Length > MaximumBytes || BinaryPrimitives.ReadInt64LittleEndian(data) != 2)
            throw new InvalidDataException("Unsupported Recycle Bin metadata.");
        var size = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(8));
        var deleted = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(16));
        var length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(24));
        // The total must match exactly: a length of 5 characters requires 28 + 10 = 38 bytes.
        // Capping the deletion time keeps FromFileTimeUtc from failing.
        if (size < 0 || deleted < 0 || deleted > DateTime.MaxValue.ToFileTimeUtc() || length < 2 || 28L + 2L * length != data.Length)
            throw new InvalidDataException("Invalid Recycle Bin metadata.");
        var path = System.Text.Encoding.Unicode.GetString(data, 28, 2 * length);
        // The only NUL must be the last character, index 4 when length is 5; that terminator is
        // then cut off.
        if (path.IndexOf('\0') != length - 1) throw new InvalidDataException("Invalid Recycle Bin original path.");
        return new(path[..^1], size, DateTime.FromFileTimeUtc(deleted));
    }
}
