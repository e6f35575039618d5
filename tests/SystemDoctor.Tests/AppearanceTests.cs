/*
 * Checks AppearanceCatalog: its list holds System, Dark and Light with no duplicates, and its one
 * alias maps to a supported name.
 */
using SystemDoctor.Core.Storage;

namespace SystemDoctor.Tests;

public class AppearanceTests
{
    [Fact]
    public void CatalogListsTheThemesThatTheAppSpecialCases()
    {
        Assert.Contains("System", AppearanceCatalog.All);
        Assert.Contains("Dark", AppearanceCatalog.All);
        Assert.Contains("Light", AppearanceCatalog.All);
        Assert.Equal(AppearanceCatalog.All.Count, AppearanceCatalog.All.Distinct().Count());
    }

    [Fact]
    public void NormalizeMapsTheOneAliasAndSupportRejectsTheRest()
    {
        // Default normalizes to System and counts as supported; matching is case-sensitive, so
        // dark fails, and null is rejected without throwing.
        Assert.Equal("System", AppearanceCatalog.Normalize("Default"));
        Assert.True(AppearanceCatalog.IsSupported("Default"));
        Assert.Equal("Dark", AppearanceCatalog.Normalize("Dark"));
        Assert.False(AppearanceCatalog.IsSupported("dark"));
        Assert.False(AppearanceCatalog.IsSupported("Neon"));
        Assert.False(AppearanceCatalog.IsSupported(null!));
    }
}
