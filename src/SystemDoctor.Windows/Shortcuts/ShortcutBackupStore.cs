/*
 * Persists shortcut backups as one JSON file per id in a single folder, writing through
 * ShortcutFiles.WriteAtomic so a record is replaced whole. Loading reads the file through a
 * size-capped lease, then checks that the saved content still hashes to the recorded SHA-256 and
 * that the file name matches the record's id; a mismatch comes back as a Corrupt record, which
 * Read refuses but ReadAll still lists. A state update rereads and validates the record before
 * rewriting it with the new state and message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SystemDoctor.Core.Shortcuts;

namespace SystemDoctor.Windows.Shortcuts;

/// <summary>Keeps one JSON record per removed shortcut (with its original bytes) in the app's Shortcuts folder.</summary>
public sealed class ShortcutBackupStore(string directory) : IShortcutBackupStore
{
    /// <summary>
    /// Loading refuses any record file above 4 MiB.
    /// </summary>
    const int MaximumFileBytes = 4 * 1024 * 1024;

    public void Create(ShortcutBackup backup)
    {
        Directory.CreateDirectory(directory);
        // Without replace, creating fails if this id already has a record; 0 leaves the new file
        // with the folder's inherited access.
        ShortcutFiles.WriteAtomic(directory, PathFor(backup.Id), JsonSerializer.SerializeToUtf8Bytes(backup), false, 0);
    }

    public ShortcutBackup Read(Guid id)
    {
        var backup = Load(PathFor(id));
        // Corrupt records, whether from Load's hash or name check, are refused here.
        if (backup.Id != id || backup.State == ShortcutBackupState.Corrupt) throw new InvalidDataException("The shortcut backup is corrupt.");
        return backup;
    }

    /// <summary>
    /// Read runs first, so a missing or corrupt record is not rewritten.
    /// </summary>
    public void UpdateState(Guid id, ShortcutBackupState state, string message) =>
        ShortcutFiles.WriteAtomic(directory, PathFor(id), JsonSerializer.SerializeToUtf8Bytes(Read(id) with { State = state, Message = message }), true, 0);

    public ShortcutBackupRead ReadAll(CancellationToken token)
    {
        var entries = new List<ShortcutBackup>();
        var warnings = new List<string>();
        if (!Directory.Exists(directory)) return new ShortcutBackupRead(entries, warnings);
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            token.ThrowIfCancellationRequested();
            // An unreadable file becomes a warning and the rest still load; Corrupt records stay
            // in the list.
            try { entries.Add(Load(path)); }
            catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or NotSupportedException)
            {
                warnings.Add($"Shortcut backup {Path.GetFileName(path)} could not be read: {e.Message}");
            }
        }
        // Newest backups first.
        return new ShortcutBackupRead(entries.OrderByDescending(e => e.BackedUpUtc).ToArray(), warnings);
    }

    // A record whose saved bytes no longer match their hash reads as Corrupt.
    ShortcutBackup Load(string path)
    {
        // The lease shares the file for reading only and closes when Load returns.
        using var lease = ShortcutFiles.Open(directory, path, false, MaximumFileBytes);
        var backup = JsonSerializer.Deserialize<ShortcutBackup>(lease.Content) ?? throw new InvalidDataException("The shortcut backup is empty.");
        // ToHexString gives uppercase, so the hash comparison ignores case.
        if (backup.Content is null || !string.Equals(Convert.ToHexString(SHA256.HashData(backup.Content)), backup.Sha256, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileNameWithoutExtension(path), backup.Id.ToString("D"), StringComparison.OrdinalIgnoreCase))
            return backup with { State = ShortcutBackupState.Corrupt, Message = "The saved shortcut does not match its record." };
        return backup;
    }

    string PathFor(Guid id) => Path.Combine(directory, id.ToString("D") + ".json");
}
