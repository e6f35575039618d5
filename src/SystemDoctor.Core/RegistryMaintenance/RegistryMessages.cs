/*
 * Holds the fixed user-facing texts for the registry jobs as constants, so outcome messages come
 * from one shared set. Most are whole sentences; a few start with a space so they can be appended
 * to another message.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>The registry jobs' message table.</summary>
public static class RegistryMessages
{
    public const string OutsideScanTitle = "Excluded by Safety settings";
    public const string Invalid = "The registry snapshot is not a supported, bounded shape.";
    public const string ValueInvalid = "The registry value is outside the reviewed rule.";
    public const string CompatInvalid = "The compatibility history value is not a local program path.";
    public const string RuleUnsupported = "This registry rule is not supported.";
    public const string GroupUnsupported = "This registry group rule is not supported.";
    public const string BackupPagesOmitted = "The newest backups are shown; older ones are not paged.";
    public const string Busy = "Changes are paused until the saved settings can be read.";
    public const string OperationProfileChanged = "The registry account changed since this was reviewed.";
    public const string BackupUnrelated = "This backup belongs to another account, computer or mode.";
    public const string PlanStale = "The scan result is missing or replaced; scan again.";
    public const string RecordProfileSwitch = "The backup record belongs to another registry account.";
    /// <summary>
    /// Begins with a space and ends with a colon: it follows a completed-change message and is
    /// itself followed by the record error's text.
    /// </summary>
    public const string RecordIssueSuffix = " The registry change was made, but its backup record could not be updated: ";
    /// <summary>
    /// Same text as RemovedMessage in RegistryMaintenanceService.
    /// </summary>
    public const string MarkedRemoved = "Removed. A backup was kept.";
    public const string RecordProfileMismatch = "The backup record was made under another registry account.";
    /// <summary>
    /// Space-prefixed so an underlying error can be appended after the user-facing sentence.
    /// </summary>
    public const string TechnicalDetailPrefix = " Technical detail: ";
    public const string RollbackVerificationNeeded = "The change may have been made; check this entry before trying again.";
    public const string NoChangeAfterFailure = "The registry was not changed.";
    public const string FixtureNoChange = "The test registry was not changed.";
    public const string MachineAlreadyRestored = "This backup was already restored.";
    /// <summary>
    /// The same sentence Restore throws when a backup's checksum or fingerprint no longer matches
    /// the approved request.
    /// </summary>
    public const string RestoreInfoMismatch = "The backup changed since the restore was approved.";
    /// <summary>
    /// Same text as RestoredMessage in RegistryMaintenanceService.
    /// </summary>
    public const string MachineRestored = "Restored from the backup.";
    /// <summary>
    /// Space-prefixed suffix added to a failed restore's message.
    /// </summary>
    public const string RestorationFailedSuffix = " The entry was not restored.";
    public const string BackupUnknown = "No backup with this id was found.";
}
