namespace SystemDoctor.Core.Cleanup;

// Stand-in for the FileStamp that core/SystemDoctor.Core/Cleanup/CleanupModels.cs declares (same line), until the
// Cleanup job (issue 3) brings that file into the build; delete this file when it does.
public sealed record FileStamp(ulong Volume, ulong FileId, long Length, DateTime LastWriteUtc, DateTime CreatedUtc, uint Links = 1);
