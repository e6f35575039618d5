/*
 * Lists stored firewall backups one page at a time and checks whether a backup is the only one
 * stored for its rule. Page turns each record that fails to read into a warning, and a failed
 * listing into an empty page marked IsFailed. UniqueRule reads every listed record to compare rule
 * ids.
 */
namespace SystemDoctor.Core.FirewallMaintenance;

public sealed partial class FirewallRepository
{
    const int PageSize = 25;

    static void Validate(FirewallRecord r)
    {
        // A record needs schema 1, a non-empty id, non-empty operator, machine, provider, state
        // and snapshot, a non-null message and checksum, and no null history entries.
        if (r.Schema != 1 || r.Id == Guid.Empty || string.IsNullOrEmpty(r.Operator) || string.IsNullOrEmpty(r.Machine) || string.IsNullOrEmpty(r.Provider)
            || string.IsNullOrEmpty(r.State) || r.Message is null || r.Checksum is null || string.IsNullOrEmpty(r.SnapshotJson) || r.History?.Any(h => h is null) == true)
            throw new IOException("Firewall record is incomplete.");
        // The snapshot must also parse as rule settings; the parsed result is discarded.
        FirewallJson.Settings(r.SnapshotJson);
    }

    /// <summary>One page of verified records, newest first; records that do not verify become warnings.</summary>
    public FirewallBackupPage Page(int page, CancellationToken token)
    {
        RegistryMaintenance.RegistryBackupListing listing;
        try { listing = storage.List(token); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new FirewallBackupPage([], 0, 1, [e.Message]) { IsFailed = true }; }
        // The page count rounds up and is never below 1: no ids gives 1 page, and 26 ids give (26
        // + 24) / 25 = 2.
        var pages = Math.Max(1, (listing.Ids.Count + PageSize - 1) / PageSize);
        // Out-of-range requests are pulled into range: page 5 of 2 pages becomes page 1, and -1
        // becomes 0.
        page = Math.Clamp(page, 0, pages - 1);
        var records = new List<FirewallRecord>();
        var warnings = listing.Warnings.ToList();
        if (listing.Truncated) warnings.Add("Only part of the firewall backups could be listed.");
        foreach (var id in listing.Ids.Skip(page * PageSize).Take(PageSize))
        {
            token.ThrowIfCancellationRequested();
            try { records.Add(Read(id)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { warnings.Add(id + ": " + e.Message); }
        }
        return new FirewallBackupPage(records.AsReadOnly(), page, pages, warnings.AsReadOnly());
    }

    /// <summary>True when the backup verifies and is the only stored backup of its rule.</summary>
    public bool UniqueRule(Guid id)
    {
        try
        {
            var rule = FirewallJson.Settings(Read(id).SnapshotJson).Id;
            // The count includes this backup plus every other backup naming the same rule, so only
            // exactly 1 is true; unreadable backups yield a null rule and are not counted.
            return storage.List(CancellationToken.None).Ids.Count(other => other == id || Rule(other) == rule) == 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
    }

    /// <summary>
    /// Returns null instead of throwing, so one bad record does not fail the whole count.
    /// </summary>
    string? Rule(Guid id)
    {
        try { return FirewallJson.Settings(Read(id).SnapshotJson).Id; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }
}
