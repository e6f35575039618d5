using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>
/// Every create and update is read back and checksum-verified. Tree and machine-startup records are
/// accepted only when the constructor enables them.
/// </summary>
public sealed class RegistryBackupRepository
{
    /// <summary>
    /// Caps: 512 KiB for the JSON file, 4096 characters for the native key path, and 64 KiB (65,536
    /// bytes) for value data.
    /// </summary>
    private const int MaximumJsonBytes = 512 * 1024;
    private const int MaximumNativePathLength = 4096;
    private const int MaximumBackupBytes = 64 * 1024;

    private readonly IRegistryBackupStorage storage;
    private readonly bool allowStartupMachine;
    private readonly RegistryTreeKind? treeKind;

    public RegistryBackupRepository(IRegistryBackupStorage storage, bool allowTrees = false, bool allowStartupMachine = false)
    {
        this.storage = storage;
        this.allowStartupMachine = allowStartupMachine;
        // allowTrees enables only ContextMenu trees. Other kinds need the constructor that takes a
        // RegistryTreeKind.
        treeKind = allowTrees ? RegistryTreeKind.ContextMenu : null;
    }

    public RegistryBackupRepository(IRegistryBackupStorage storage, RegistryTreeKind kind)
        : this(storage)
    {
        // An undefined kind such as (RegistryTreeKind)99 is rejected here.
        if (!Enum.IsDefined(typeof(RegistryTreeKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        treeKind = kind;
    }

    private void CheckTree(RegistryTreeSnapshot? tree)
    {
        if (tree is null)
            return;
        // A record with a tree is refused unless this repository was built for that tree kind.
        if (treeKind is null || RegistryTreePolicy.Kind(tree.RuleId) != treeKind)
            throw new IOException("Registry backup is not a grouped file.");
    }

    private void CheckStartup(RegistryBackupRecord record)
    {
        // Create and read both apply this check. When disabled, version-4 files surface only as
        // warnings in ReadAll.
        if (record.Version == 4 && !allowStartupMachine)
            throw new IOException("Machine startup backups are deferred.");
    }

    public RegistryBackupRecord Create(string profile, RegistryValueSnapshot original)
    {
        // A machine-hive value is always stored as version 4 with the machine Run rule id.
        var machine = original.Address.Hive == RegistryHiveScope.LocalMachine;
        var record = new RegistryBackupRecord(Guid.NewGuid(), profile, DateTime.UtcNow, original.Freeze(),
            RegistryBackupState.Prepared, string.Empty, string.Empty, machine ? 4 : 1)
        { RuleId = machine ? HKCUStartup.MachineRunValueRuleId : null };
        // The check runs before the write, so a refused record is never stored.
        CheckStartup(record);
        storage.Write(record.Id, Serialize(record), false);
        var saved = Read(record.Id);
        if (saved.Checksum != RegistryHash.Of(record with { Checksum = "" }))
            throw new IOException("Backup checksum changed.");
        return saved;
    }

    public RegistryBackupRecord Create(string profile, RegistryCandidate item)
    {
        CheckTree(item.Tree);
        // The tree kind is checked first. A candidate that is not expanded is stored as a single
        // value, and its RuleId, Group and Tree are dropped.
        if (!RegistryRules.IsExpanded(item))
            return Create(profile, item.Original);
        var record = new RegistryBackupRecord(Guid.NewGuid(), profile, DateTime.UtcNow, item.Original.Freeze(),
            RegistryBackupState.Prepared, string.Empty, string.Empty, item.Tree is null ? 2 : 3)
        { RuleId = item.RuleId, Group = item.Group?.Freeze(), Tree = item.Tree?.Freeze() };
        storage.Write(record.Id, Serialize(record), false);
        var saved = Read(record.Id);
        if (saved.Checksum != RegistryHash.Of(record with { Checksum = "" }))
            throw new IOException("Backup checksum changed.");
        return saved;
    }

    /// <summary>Every listed backup that verifies; the others become warnings.</summary>
    public RegistryBackupRead ReadAll(CancellationToken token)
    {
        var listing = storage.List(token);
        var warnings = listing.Warnings.ToList();
        if (listing.Truncated)
            warnings.Add("Only part of the Registry backup history is listed.");
        var entries = new List<RegistryBackupRecord>();
        foreach (var id in listing.Ids)
        {
            token.ThrowIfCancellationRequested();
            // Read applies the tree and startup checks, so records of disabled kinds are skipped
            // with a warning.
            try { entries.Add(Read(id)); }
            catch (Exception error) when (RegistryErrors.Expected(error)) { warnings.Add($"Registry backup {id} was skipped: {error.Message}"); }
        }
        return new RegistryBackupRead(entries.OrderByDescending(r => r.CreatedUtc).ToArray(), warnings.ToArray());
    }

    public RegistryBackupRecord Read(Guid id)
    {
        using var opened = OpenVerified(id);
        return opened.Record;
    }

    /// <summary>Opens a verified file image and holds its storage lease until disposal.</summary>
    public VerifiedRegistryBackup OpenVerified(Guid id)
    {
        // The lease moves to the returned object, and only failure disposes it here.
        var lease = storage.AcquireRead(id);
        try
        {
            var record = Parse(id, lease.Content);
            CheckTree(record.Tree);
            CheckStartup(record);
            return new VerifiedRegistryBackup(record, lease);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    private static RegistryBackupRecord Parse(Guid id, byte[] bytes)
    {
        if (bytes.Length > MaximumJsonBytes)
            throw new IOException("Registry backup exceeds the documented limit.");
        try
        {
            var record = JsonSerializer.Deserialize<RegistryBackupRecord>(bytes)
                ?? throw new JsonException("Backup root is null.");
            Validate(record);
            // The embedded id must match the requested id, and the checksum must match the
            // content.
            if (record.Id != id || record.Checksum != RegistryHash.Of(record with { Checksum = "" }))
                throw new IOException("Backup identity or checksum is not trusted.");
            return record;
        }
        catch (JsonException ex)
        {
            // Wrapping as IOException lets RegistryErrors.Expected treat malformed JSON as a
            // skippable record.
            throw new IOException("Backup could not be deserialized.", ex);
        }
    }

    public RegistryBackupRecord Update(RegistryBackupRecord expected, RegistryBackupState state, string message)
    {
        // The update fails if the stored checksum differs from the caller's copy.
        var current = Read(expected.Id);
        if (current.Checksum != expected.Checksum)
            throw new IOException("Backup changed before update.");
        var next = current with { State = state, Message = message };
        storage.Write(next.Id, Serialize(next), true);
        var saved = Read(next.Id);
        if (saved.Checksum != RegistryHash.Of(next with { Checksum = "" }))
            throw new IOException("Backup update was not persisted.");
        return saved;
    }

    public static byte[] Serialize(RegistryBackupRecord record)
    {
        Validate(record);
        // The checksum covers RegistryHash's compact serialization, not these indented bytes, so
        // file formatting does not affect verification.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(record with { Checksum = RegistryHash.Of(record with { Checksum = "" }) }, new JsonSerializerOptions { WriteIndented = true });
        if (bytes.Length > MaximumJsonBytes)
            throw new IOException("Registry backup exceeds the documented limit.");
        return bytes;
    }

    private static void Validate(RegistryBackupRecord record)
    {
        var original = record.Original;
        // Version 4 has its own rules and returns early. The general rules below never apply to
        // it.
        if (record.Version == 4)
        {
            if (record.Id == Guid.Empty || string.IsNullOrWhiteSpace(record.ProfileId) || record.ProfileId.Length > 128 || record.CreatedUtc > DateTime.UtcNow.AddMinutes(1) ||
                !Enum.IsDefined(typeof(RegistryBackupState), record.State) || record.RuleId != HKCUStartup.MachineRunValueRuleId ||
                record.Tree is not null || record.Group is not null || record.MachineRegistration is not null || record.Help is not null ||
                original?.Address?.Hive != RegistryHiveScope.LocalMachine || original.Data is null || string.IsNullOrWhiteSpace(original.NativeKeyPath) ||
                original.NativeKeyPath.Length > MaximumNativePathLength ||
                !SystemDoctor.Core.StartupManagement.StartupPolicy.IsSupported(original, true))
                throw new IOException("Startup registry backup is invalid.");
            return;
        }
        // Records that carry MachineRegistration or Help data, or whose version is outside 1 to 3,
        // are rejected as foreign.
        var foreign = record.MachineRegistration is not null || record.Help is not null;
        if (!foreign)
        {
            foreign = record.Version is not (>= 1 and <= 3);
        }
        if (foreign || record.Id == Guid.Empty || string.IsNullOrWhiteSpace(record.ProfileId) || record.ProfileId.Length > 128 ||
            record.CreatedUtc > DateTime.UtcNow.AddMinutes(1) || !Enum.IsDefined(typeof(RegistryBackupState), record.State) || original?.Address is null ||
            !(record.Version == 3 ? RegistryTreePolicy.TryScope(record.Tree?.Root, record.RuleId ?? "", out _, out _) : RegistryRules.AddressValid(original.Address)) ||
            original.Address.KeyPath is null || original.Address.ValueName is null || original.Data?.Length > MaximumBackupBytes ||
            string.IsNullOrWhiteSpace(original.NativeKeyPath) || original.NativeKeyPath.Length > MaximumNativePathLength ||
            original.Data is null)
            throw new IOException("Registry backup record is invalid.");
        if (record.Version == 3)
        {
            if (record.Tree is null || record.Group is not null || record.Tree.RuleId != record.RuleId)
                throw new IOException("Grouped-file registry backup is invalid.");
            RegistryTreePolicy.Validate(record.Tree, true);
            // The tree's representative value must have Original's fingerprint.
            if (RegistryTreePolicy.Representative(record.Tree).Fingerprint != original.Fingerprint)
                throw new IOException("Grouped-file backup identity is invalid.");
        }
        else
        {
            if (record.Tree is not null)
                throw new IOException("Only grouped-file backups may contain tree snapshots.");
            if (record.Version == 1)
            {
                // Version 1 allows no rule or group. The decoded value is discarded.
                if (record.RuleId is not null || record.Group is not null || !RegistryPolicy.IsSupported(original.Address))
                    throw new IOException("Machine service registry backup is invalid.");
                RegistryPolicy.Decode(original);
            }
            else if (record.Group is not null)
            {
                if (record.RuleId != record.Group.RuleId) throw new IOException("Registry group backup identity is invalid.");
                if (!RegistryRules.ValidateGroup(record.Group, out var reason)) throw new IOException("Registry group backup is invalid: " + reason);
                // The group must contain a value with the same fingerprint as Original.
                if (!record.Group.Keys.SelectMany(k => k.Values).Any(v => v.Fingerprint == original.Fingerprint)) throw new IOException("Registry representative is missing from group backup.");
            }
            else RegistryRules.ValidateValue(original, record.RuleId ?? "");
        }
    }
}

/// <summary>
/// Keeps the storage read lease alive until disposal.
/// </summary>
public sealed class VerifiedRegistryBackup : IDisposable
{
    private readonly IRegistryBackupLease lease;

    public VerifiedRegistryBackup(RegistryBackupRecord record, IRegistryBackupLease lease)
    {
        this.lease = lease;
        Record = record;
    }

    public RegistryBackupRecord Record { get; }

    public void Dispose() => lease.Dispose();
}

public static class RegistryCoverageMerge
{
    public static RegistryCoverageState Combine(RegistryCoverageState user, RegistryCoverageState machine)
    {
        // Unavailable outranks everything, and Complete requires both sides. Any other mix, such
        // as Complete with Cancelled, gives Partial.
        if (user == RegistryCoverageState.Unavailable || machine == RegistryCoverageState.Unavailable)
            return RegistryCoverageState.Unavailable;
        if (user == RegistryCoverageState.Complete && machine == RegistryCoverageState.Complete)
            return RegistryCoverageState.Complete;
        return RegistryCoverageState.Partial;
    }
}
