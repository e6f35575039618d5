/*
 * Refuses browser database work while another writer may be active. Capture pins the parent
 * directory, rejects any -wal or -shm file, and opens the rollback journal if it exists, recording
 * its stamp and checking that its header is cold. Verify repeats those checks against what Capture
 * saw, and the guard owns the pins and journal stream until Dispose.
 */
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Windows.Cleanup;

namespace SystemDoctor.Windows.BrowserData;

internal sealed class BrowserColdJournal : IBrowserStoreGuard
{
    readonly string database;
    readonly IDisposable pins;
    readonly FileStream? journal;
    readonly FileStamp? stamp;

    BrowserColdJournal(string database, IDisposable pins, FileStream? journal, FileStamp? stamp)
    {
        this.database = database;
        this.pins = pins;
        this.journal = journal;
        this.stamp = stamp;
    }

    internal static BrowserColdJournal Capture(string database)
    {
        string? parent = Path.GetDirectoryName(database);
        // The pins pass to the returned guard; the outer catch releases them if capture fails.
        NativeFileAccess.Pins pins = NativeFileAccess.PinParents(parent, parent, false);
        FileStream? stream = null;
        try
        {
            RejectWal(database);
            try
            {
                var handle = NativeFileAccess.Open(
                    database + "-journal",
                    0x80000080u,
                    1u);
                stream = new FileStream(handle, FileAccess.Read);
                FileStamp stamp = NativeFileAccess.Inspect(handle, database + "-journal");
                // A journal with more than one hard link is rejected outright.
                if (stamp.Links != 1)
                    throw new IOException("Browser rollback journal has multiple hard links.");
                EnsureCold(stream);
                return new BrowserColdJournal(database, pins, stream, stamp);
            }
            catch (DirectoryNotFoundException)
            {
                // When Open reports DirectoryNotFoundException, the guard records that no journal
                // existed, so Verify then demands it stay absent.
                return new BrowserColdJournal(database, pins, null, null);
            }
        }
        catch
        {
            // Any other failure disposes the stream and pins here because no guard took ownership
            // of them.
            stream?.Dispose();
            pins.Dispose();
            throw;
        }
    }

    public void Verify()
    {
        RejectWal(database);
        if (journal is null)
        {
            try
            {
                // GetAttributes only probes for existence; the not-found exceptions below mean the
                // journal is still absent.
                File.GetAttributes(database + "-journal");
                throw new IOException("Browser rollback journal appeared before commit.");
            }
            catch (FileNotFoundException) { return; }
            catch (DirectoryNotFoundException) { return; }
        }
        // Any difference from the stamp recorded at capture fails the check.
        if (NativeFileAccess.Inspect(journal.SafeFileHandle, database + "-journal") != stamp)
            throw new IOException("Browser rollback journal changed before commit.");
        EnsureCold(journal);
    }

    static void RejectWal(string path)
    {
        foreach (string suffix in new[] { "-wal", "-shm" })
        {
            try
            {
                File.GetAttributes(path + suffix);
                throw new IOException("Browser has a live WAL sidecar: " + suffix + ".");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    static void EnsureCold(FileStream stream)
    {
        // An empty journal counts as cold. A non-empty one must hold at least 28 bytes, all zero;
        // a 10-byte journal throws as too short.
        if (stream.Length == 0)
            return;
        Span<byte> buffer = stackalloc byte[28];
        stream.Position = 0;
        if (stream.Length < buffer.Length)
            throw new IOException("Browser rollback journal is too short.");
        stream.ReadExactly(buffer);
        foreach (byte value in buffer)
            if (value != 0)
                throw new IOException("Browser rollback journal is hot.");
    }

    public void Dispose()
    {
        // The stream is disposed before the pins it was opened under.
        journal?.Dispose();
        pins.Dispose();
    }
}
