/*
 * Lists one page of tuneup backups by page index, with cancellation.
 */
namespace SystemDoctor.Core.Tuneup;

public interface ITuneupBackupPaging
{
    TuneupBackupPage ListPage(int page, CancellationToken token);
}
