/*
 * Holds the fixed wording of the registry review window in a nested static class. Each review kind
 * has its own group of title, summary, acknowledgment and action label, with a matching restore
 * group. Constants named Suffix are fragments that follow a count or other text built elsewhere.
 * For example, a count of 3 followed by MachineSummarySuffix reads "3 machine registration entries
 * will be backed up and then removed." Because these are const fields, any use compiles to the
 * literal text.
 */
namespace SystemDoctor.App.Views;

public partial class RegistryReviewWindow
{
    /// <summary>The review texts: titles, summaries (count + suffix), acknowledgments and action buttons.</summary>
    static class Catalog
    {
        /// <summary>
        /// Shown instead of a per-kind title when a single review holds entries of more than one
        /// kind.
        /// </summary>
        public const string MixedReview = "This review mixes entries of different kinds; review them separately.";
        public const string CandidateAction = "Back up and remove";
        /// <summary>
        /// UnitSuffix and UnitValuesSuffix are fragments placed after counts; both begin or end
        /// with spaces so the counts sit between words.
        /// </summary>
        public const string UnitSuffix = " entries with ";
        public const string UnitValuesSuffix = " values";

        /// <summary>
        /// In the machine group, removal uses a summary suffix that follows a count, while the
        /// restore summary is a full sentence about the selected entries.
        /// </summary>
        public const string MachineTitle = "Review machine registrations";
        public const string MachineSummarySuffix = " machine registration entries will be backed up and then removed.";
        public const string MachineAck = "I reviewed these machine-wide entries and their evidence.";
        public const string MachineAction = "Back up and remove";
        public const string MachineRestoreSummary = "The selected machine registration entries will be written back from their backups.";
        public const string MachineRestoreAction = "Restore";

        /// <summary>
        /// The help file group is the only one whose restore summary is also a suffix that follows
        /// a count.
        /// </summary>
        public const string HelpTitle = "Review help file locations";
        public const string HelpSummarySuffix = " help file locations will be backed up and then removed.";
        public const string HelpAck = "I reviewed these help file locations.";
        public const string HelpAction = "Back up and remove";
        public const string HelpRestoreSummarySuffix = " help file locations will be written back from their backups.";
        public const string HelpRestoreAction = "Restore";

        /// <summary>
        /// Value restore defines no action label of its own in this group.
        /// </summary>
        public const string ValuesRestoreTitle = "Review registry restore";
        public const string ValuesRestoreSummary = "The selected registry values will be written back exactly as they were backed up, if nothing has taken their place.";
        public const string ValuesRestoreAck = "I reviewed the values to restore.";

        /// <summary>
        /// Every FileTypes suffix begins with a space, so it can follow a description of the
        /// entries; FileTypesRestoreFooter is added to the restore summary.
        /// </summary>
        public const string FileTypesTitle = "Review registry entries to remove";
        public const string FileTypesSummarySuffix = " will be backed up, then removed. Each one is checked again just before it is removed.";
        public const string FileTypesAck = "I reviewed these entries; each is backed up before it is removed.";
        public const string FileTypesRestoreTitle = "Review Open With restore";
        public const string FileTypesRestoreSummarySuffix = " will be written back from their backups.";
        public const string FileTypesRestoreFooter = " Windows is told that file associations changed.";
        public const string FileTypesRestoreAck = "I reviewed the entries to restore.";
        public const string FileTypesRestoreAction = "Restore";
        /// <summary>
        /// Taken from the Core policy's Title, so the group label always matches that policy; that
        /// Title must itself be a constant for this line to compile.
        /// </summary>
        public const string ApplicationSettingsGroup = SystemDoctor.Core.RegistryMaintenance.ApplicationSettingsPolicy.Title;
        public const string FileTypesGroup = "Registry key group";
        /// <summary>
        /// NativeSuffix is followed by NativeKeyMissing or NativeKeyFound to describe the entry's
        /// native key.
        /// </summary>
        public const string NativeSuffix = " · native key ";
        public const string NativeKeyMissing = "not found";
        public const string NativeKeyFound = "found, checked again before the change";
        public const string GroupValuesPrefix = "Group of ";
        public const string GroupValuesSuffix = " values";

        /// <summary>
        /// SoftwareCombinedSuffix is the sentence added when saved preferences are part of a wider
        /// review, because those apps must be closed first.
        /// </summary>
        public const string SoftwareTitle = "Review saved app preferences";
        public const string SoftwareAck = "I closed these apps and reviewed the preferences to remove.";
        public const string SoftwareCombinedSuffix = " Saved app preferences are included: close those apps first.";
        public const string SoftwareRestoreTitle = "Review app preference restore";
        public const string SoftwareRestoreNotice = "The selected preferences are written back from their backups.";
        public const string SoftwareRestoreAck = "I closed these apps and reviewed the preferences to restore.";
        public const string TargetStatePrefix = "Target state: ";

        /// <summary>
        /// TreeKeysSuffix, TreeNodesSuffix and TreeComServersSuffix follow three counts in turn,
        /// for example "2 key trees, 14 keys and 1 COM server registrations are included.", and
        /// TreeFooter comes after them.
        /// </summary>
        public const string TreeTitle = "Review registry key trees";
        public const string TreeKeysSuffix = " key trees, ";
        public const string TreeNodesSuffix = " keys and ";
        public const string TreeComServersSuffix = " COM server registrations are included.";
        public const string TreeFooter = " Each tree is backed up whole before it is removed.";
        public const string TreeAck = "I reviewed these key trees.";
        public const string TreeAction = "Back up and remove";
        public const string TreeKey = "Registry key";
        public const string TreeValuesSuffix = " values";
        public const string TreeNative = "Native path: ";
        public const string ServerVerifiable = "Its COM servers are checked again before removal.";
        /// <summary>
        /// This is an error message for a key tree review built without its tree snapshots, not a
        /// label that is normally shown.
        /// </summary>
        public const string TreeReviewInvariant = "A key tree review needs the tree snapshots.";

        /// <summary>
        /// Key tree restore writes whole trees back and, going by its summary, only where nothing
        /// now occupies the place.
        /// </summary>
        public const string RestoreTitle = "Review registry key tree restore";
        public const string RestoreSummary = "The selected key trees will be written back whole from their backups, if nothing has taken their place.";
        public const string RestoreAck = "I reviewed the key trees to restore.";
        public const string RestoreAction = "Restore";
    }
}
