/*
 * Pins two pure mapping helpers in the Windows storage-doctor layer. WindowsHealthReader.Observe
 * turns a category, a product name and a numeric product state into a HealthObservation.
 * WindowsSoftwareUpdateSearch.Report turns a search result code and the updates found into a
 * report whose list is capped at DisplayLimit.
 */
using SystemDoctor.Windows.StorageDoctor;

namespace SystemDoctor.Tests;

public sealed class HealthDoctorTests
{
    [Fact]
    public void ProductStateIsDecodedIntoObservations()
    {
        // Each line fixes the state and definitions text expected for one product-state input.
        Assert.Equal(new HealthObservation("Antivirus", "Microsoft Defender Antivirus", "On", "Definitions up to date"), WindowsHealthReader.Observe("Antivirus", "Microsoft Defender Antivirus", 0x061100));
        Assert.Equal(new HealthObservation("Antispyware", "X", "On", "Definitions out of date"), WindowsHealthReader.Observe("Antispyware", "X", 0x061110));
        Assert.Equal(new HealthObservation("Antivirus", "X", "Off", "Definitions up to date"), WindowsHealthReader.Observe("Antivirus", "X", 0x060100));
        Assert.Equal("Snoozed", WindowsHealthReader.Observe("Antivirus", "X", 0x042000).State);
        Assert.Equal("Expired", WindowsHealthReader.Observe("Antivirus", "X", 0x043010).State);
        // For the Firewall category the definitions detail is empty.
        Assert.Equal(new HealthObservation("Firewall", "X", "On", ""), WindowsHealthReader.Observe("Firewall", "X", 0x011000));
    }

    [Fact]
    public void ReportLimitsTheDisplayAndNamesTheOutcome()
    {
        // Five more items than DisplayLimit, so exactly five have to be cut.
        var found = Enumerable.Range(1, WindowsSoftwareUpdateSearch.DisplayLimit + 5).Select(i => new SoftwareUpdateItem("Update " + i, "KB" + i, "", false)).ToArray();
        var report = WindowsSoftwareUpdateSearch.Report(2, found);
        // ObservedCount is the number of updates shown, capped at DisplayLimit, not the number
        // found. Truncated records that some were cut.
        Assert.Equal(("Succeeded", WindowsSoftwareUpdateSearch.DisplayLimit, true), (report.State, report.ObservedCount, report.Truncated));
        Assert.Equal(found.Take(WindowsSoftwareUpdateSearch.DisplayLimit), report.Updates);
        Assert.Contains("5 more not shown", report.Detail);

        // Result codes map as asserted: 2 to Succeeded, 3 to Succeeded with errors, 4 to Failed
        // and 5 to Cancelled. Below the cap, nothing is truncated and Detail is empty.
        var few = WindowsSoftwareUpdateSearch.Report(3, found[..2]);
        Assert.Equal(("Succeeded with errors", 2, false, ""), (few.State, few.ObservedCount, few.Truncated, few.Detail));
        Assert.Equal("Cancelled", WindowsSoftwareUpdateSearch.Report(5, []).State);
        Assert.Equal("Failed", WindowsSoftwareUpdateSearch.Report(4, []).State);
    }
}
