/*
 * Immutable positional record grouping one file action's target, destination, snapshot, parent
 * identity, creation time and review text.
 */
using System;

namespace SystemDoctor.Core.FileTools
{
    public sealed record FileAccessPlan(
        Guid Token,
        Guid RecordId,
        string Path,
        FileAction Action,
        string Destination,
        FileSnapshot Snapshot,
        FileIdentity Parent,
        DateTime CreatedUtc,
        bool IsRestore,
        string Review);
}
