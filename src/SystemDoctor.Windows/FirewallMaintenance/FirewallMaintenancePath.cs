namespace SystemDoctor.Windows.FirewallMaintenance;

/// <summary>File names of the firewall backup folder: one record per backup and an empty journal lock file beside it.</summary>
public static class FirewallMaintenancePath
{
    /// <summary>
    /// A backup's record file ends in .json; its journal lock file uses .journal.
    /// </summary>
    public const string Extension = ".json";
    public const string JournalSuffix = ".journal";
}
