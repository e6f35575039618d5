using SystemDoctor.Core.Storage;
using SystemDoctor.Windows;

namespace SystemDoctor.Tests;

public class ShellTests
{
    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        try
        {
            new AppSettings("Ocean", ["/data/keep", "/data/also keep"]).Write(path);
            var read = AppSettings.Read(path);
            Assert.Equal("Ocean", read.Appearance);
            Assert.Equal(["/data/keep", "/data/also keep"], read.Exclusions);
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void MissingOrCorruptSettingsReadAsTheDefaults()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Equal("System", AppSettings.Read(Path.Combine(folder, "missing.json")).Appearance);
            foreach (var text in new[] { "{ not json", "null", "{\"Appearance\":\"Neon\"}", "{\"Appearance\":null}" })
            {
                File.WriteAllText(Path.Combine(folder, "settings.json"), text);
                var read = AppSettings.Read(Path.Combine(folder, "settings.json"));
                Assert.Equal("System", read.Appearance);
                Assert.Null(read.Exclusions);
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void LaunchArgumentsNameTheAppearanceAndTheOneAdminWindow()
    {
        Assert.Equal(new WindowLaunchContext.Hint("Dark", "services"), WindowLaunchContext.Parse(["--window=services", "--appearance=Dark"]));
        WindowLaunchContext.Appearance = "Mint";
        Assert.Equal(new WindowLaunchContext.Hint("Mint", "firewall"), WindowLaunchContext.Parse(WindowLaunchContext.Arguments("firewall").Split(' ')));

        Assert.Equal(new WindowLaunchContext.Hint(null, null), WindowLaunchContext.Parse([]));
        Assert.Equal(new WindowLaunchContext.Hint(null, null), WindowLaunchContext.Parse(["--appearance=Neon", "--window=", "--appearance", "window=services", "-window=x"]));
    }
}
