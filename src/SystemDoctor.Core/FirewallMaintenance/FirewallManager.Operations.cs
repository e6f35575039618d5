/*
 * Backs up and restores firewall rules and checks each backup against the live firewall. Backup
 * saves a rule only if the latest scan offered exactly that snapshot and the live rule still
 * matches it. Restore re-reads each listed record, rejects it if its checksum changed, creates the
 * rule only when it is absent, and then requires the live rule to match. In the item loops, I/O,
 * access and data errors become a "Failed" outcome for that item and the loop moves on.
 */
namespace SystemDoctor.Core.FirewallMaintenance;

public sealed partial class FirewallManager
{
    FirewallCandidate Candidate(string json)
    {
        // An IOException from Eligible marks the rule as unsupported; its id comes from the first
        // 16 characters of the JSON hash, so the same JSON always gets the same id.
        try { var settings = Eligible(json); return new(settings.Id, settings.DisplayName, json, true, "Local SystemDoctor rule in the supported catalog."); }
        catch (IOException e) { return new("unsupported-" + FirewallJson.Hash(json)[..16], "Unsupported firewall rule", json, false, e.Message); }
    }

    /// <summary>Saves a verified backup of each confirmed rule that is unchanged since the scan that offered it.</summary>
    IReadOnlyList<FirewallOutcome> BackupCore(FirewallPlan plan)
    {
        // This runs outside the per-item try, so a refused request ends the whole backup before
        // any item is saved.
        Request(plan, false);
        var outcomes = new List<FirewallOutcome>();
        foreach (var item in plan.Items)
        {
            try
            {
                // The issued map is shared, so it is read under its lock; the rule must have been
                // offered, and with a hash identical to this snapshot.
                lock (issued) if (!issued.TryGetValue(item.RuleId, out var hash) || hash != FirewallJson.Hash(item.SnapshotJson)) throw new IOException("Rule was not offered by the latest scan; scan again.");
                var settings = Eligible(item.SnapshotJson);
                // The live rule is read again right before saving; if it is missing or no longer
                // matches, the item fails without a record.
                FirewallJson.AssertObservedMatches(settings, _backend.Read(item.RuleId) ?? throw new IOException("Firewall rule no longer exists."));
                var record = _repository.Save(plan.Operator, plan.Machine, plan.Provider, item.SnapshotJson);
                // The saved record is moved to BackedUp with the plan id, and the outcome reports
                // that updated state.
                record = _repository.Update(record, "BackedUp", "Backed up after confirmation.", plan.Id);
                outcomes.Add(new(record.Id, item.RuleId, record.State, record.Message));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { outcomes.Add(new(null, item.RuleId, "Failed", e.Message)); }
        }
        return outcomes.AsReadOnly();
    }

    /// <summary>Recreates each confirmed backup's rule when it is missing, and records it in the backup's history.</summary>
    IReadOnlyList<FirewallOutcome> RestoreCore(FirewallPlan plan)
    {
        Request(plan, true);
        var outcomes = new List<FirewallOutcome>();
        foreach (var listed in plan.Records)
        {
            try
            {
                Binding(listed);
                var record = _repository.Read(listed.Id);
                // Comparing checksums catches a backup that was edited after the list the user
                // confirmed.
                if (record.Checksum != listed.Checksum) throw new IOException("Firewall backup changed since it was listed.");
                var settings = Eligible(record.SnapshotJson);
                var present = _backend.Read(settings.Id);
                // An existing rule is never recreated; whether it was already present or just
                // created, it must match the backup or the item fails.
                if (present is null) { _backend.Create(settings); present = _backend.Read(settings.Id) ?? throw new IOException("Restored firewall rule was not found."); }
                FirewallJson.AssertObservedMatches(settings, present);
                record = _repository.Update(record, "Restored", "Rule is present as backed up.", plan.Id);
                outcomes.Add(new(record.Id, settings.Id, record.State, record.Message));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { outcomes.Add(new(listed.Id, null, "Failed", e.Message)); }
        }
        return outcomes.AsReadOnly();
    }

    /// <summary>
    /// The snapshot is parsed outside the try, so an unreadable backup throws to the caller; an
    /// IOException while reading or comparing the live rule is reported as "Changed".
    /// </summary>
    FirewallOutcome Observed(FirewallRecord r)
    {
        var settings = FirewallJson.Settings(r.SnapshotJson);
        try
        {
            var live = _backend.Read(settings.Id);
            if (live is null) return new(r.Id, settings.Id, "Missing", "The rule is not in the firewall; its backup can restore it.");
            FirewallJson.AssertObservedMatches(settings, live);
            return new(r.Id, settings.Id, "Present", "The rule matches its backup.");
        }
        catch (IOException e) { return new(r.Id, settings.Id, "Changed", e.Message); }
    }
}
