/*
 * Plain data records for registry backups: a stored backup record holding the original value
 * snapshot, its state, a message, a checksum and a format version, plus optional extra snapshots;
 * listing and read results that carry warnings with their ids or entries; and a write-access
 * result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SystemDoctor.Core.RegistryMaintenance
{
    /// <summary>
    /// Callers that omit the last two arguments get an empty Checksum and Version 1.
    /// </summary>
    public sealed record RegistryBackupRecord(
        Guid Id,
        string ProfileId,
        DateTime CreatedUtc,
        RegistryValueSnapshot Original,
        RegistryBackupState State,
        string Message,
        string Checksum = "",
        int Version = 1)
    {
        public const string FileExtension = ".json";
        /// <summary>
        /// With System.Text.Json, WhenWritingNull leaves each optional property out of the written
        /// JSON while it is null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public HelpFilesSnapshot? Help { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MachineRegistrationSnapshot? MachineRegistration { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public RegistryTreeSnapshot? Tree { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? RuleId { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public RegistryGroupSnapshot? Group { get; init; }
    }

    public sealed record RegistryBackupListing(
        IReadOnlyList<Guid> Ids, bool Truncated, IReadOnlyList<string> Warnings);

    public sealed record RegistryBackupRead(
        IReadOnlyList<RegistryBackupRecord> Entries,
        IReadOnlyList<string> Warnings);

    /// <summary>
    /// NativeError defaults to null when no native error code is given.
    /// </summary>
    public sealed record RegistryAccess(
        bool CanWrite, string Message, int? NativeError = null);
}
