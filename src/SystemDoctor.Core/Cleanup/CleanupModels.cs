/*
 * Record pairing a candidate file path with its root, category and stamp.
 */
namespace SystemDoctor.Core.Cleanup;

public sealed record CleanupCandidate(string RootId, string CategoryId, string Path, FileStamp Stamp);
