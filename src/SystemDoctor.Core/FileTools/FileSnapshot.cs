/*
 * Immutable records holding a file's volume-and-id identity, its attributes, link count, length,
 * timestamps and security text.
 */
namespace SystemDoctor.Core.FileTools;

public sealed record FileIdentity(uint Volume, ulong Id);
public sealed record FileSnapshot(FileIdentity Identity, bool IsDirectory, uint Attributes, uint Links, long Length, long Created, long Accessed, long Written, string Security, bool FullSecurity);
