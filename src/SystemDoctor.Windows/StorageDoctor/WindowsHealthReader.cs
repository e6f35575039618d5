/*
 * Queries the Security Center WMI namespace through a local CIM session for each of three product
 * classes. Each returned instance becomes one observation by decoding its productState, and a
 * class with no instances adds one placeholder observation.
 */
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;

namespace SystemDoctor.Windows.StorageDoctor;

public sealed record HealthObservation(string Area, string Product, string State, string Detail);

/// Reads the products registered with Windows Security Center (root/SecurityCenter2); no setting is changed.
public sealed class WindowsHealthReader
{
    static readonly (string Class, string Area)[] Products = [("AntiVirusProduct", "Antivirus"), ("FirewallProduct", "Firewall"), ("AntiSpywareProduct", "Antispyware")];

    public IEnumerable<HealthObservation> Read(CancellationToken token)
    {
        var observations = new List<HealthObservation>();
        // A null computer name opens a session on the local computer.
        using var session = CimSession.Create(null);
        using var options = new CimOperationOptions { CancellationToken = token };
        foreach (var (cls, area) in Products)
        {
            token.ThrowIfCancellationRequested();
            int found = 0;
            foreach (var row in session.QueryInstances("root/SecurityCenter2", "WQL", "SELECT displayName, productState FROM " + cls, options))
                using (row) { found++; observations.Add(Observe(area, row.CimInstanceProperties["displayName"]?.Value as string ?? "", Convert.ToUInt32(row.CimInstanceProperties["productState"]?.Value ?? 0u))); }
            if (found == 0) observations.Add(new HealthObservation(area, "None registered", "Not reported", "No product of this kind is registered with Security Center."));
        }
        return observations;
    }

    /// productState 0xTTSSDD: SS high nibble is the scanner state (0 off, 1 on, 2 snoozed, 3 expired), DD 0x10 marks out-of-date definitions.
    public static HealthObservation Observe(string area, string product, uint productState)
    {
        // Example: 0x061100 shifted right by 12 is 0x61, and 0x61 & 0xF is 1, so the state is On.
        string state = ((productState >> 12) & 0xF) switch { 0 => "Off", 1 => "On", 2 => "Snoozed", 3 => "Expired", _ => "Unknown" };
        // Firewall gets no definitions detail. Any bit in mask 0xF0 counts as out of date.
        // Example: 0x061110 & 0xF0 is 0x10, so out of date, while 0x061100 gives 0, so up to date.
        string detail = area == "Firewall" ? "" : (productState & 0xF0) == 0 ? "Definitions up to date" : "Definitions out of date";
        return new HealthObservation(area, product, state, detail);
    }
}
