using System;

namespace SystemDoctor.Core.FileTools
{
    public sealed record FileAccessRecord(
        int Schema,
        Guid Id,
        string Operator,
        string Machine,
        FileAction Action,
        string Original,
        string? Destination,
        FileSnapshot? Before,
        FileSnapshot? After,
        FileIdentity? Parent,
        DateTime StartedUtc,
        FileAccessState State,
        string Message);
}
