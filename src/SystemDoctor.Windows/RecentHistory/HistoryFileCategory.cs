/*
 * Names three kinds of recent-file history, each with a fixed numeric value.
 */
namespace SystemDoctor.Windows.RecentHistory;

public enum HistoryFileCategory
{
    ExplorerRecent = 0,
    OfficeRecent = 2,
    JumpLists = 1
}
