/*
 * Immutable record of one path's check result and flags. Details and CanRepairAttributes default
 * to empty and false.
 */
namespace SystemDoctor.Core.FileTools
{
    public sealed record FileDiagnosis(
        string Path,
        FileSnapshot Snapshot,
        string Message,
        bool Supported,
        bool CanDelete,
        bool CanWriteAttributes,
        bool CanRepair,
        string Details = "",
        bool CanRepairAttributes = false);
}
