/*
 * Round-trips a minimal web.config. It reads the default connection string and an app setting and
 * gets null for missing names. Then it changes one entry of each kind, adds one of each, and reads
 * them back from the saved file.
 */
using System.IO;
using DorreRia.Backuplib;
using Xunit;

public class WebConfigTests
{
    [Fact]
    public void ReadsSetsAndSaves()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "<configuration><connectionStrings><add name=\"ConnectionString\" connectionString=\"Data Source=a\" />" +
            "</connectionStrings><appSettings><add key=\"Theme\" value=\"blue\" /></appSettings></configuration>");
        var wc = new WebConfig(path);
        Assert.Equal("Data Source=a", wc.GetDBConnectionString());
        Assert.Equal("blue", wc.GetApplicationSetting("Theme"));
        Assert.Null(wc.GetDBConnectionString("Other"));
        Assert.Null(wc.GetApplicationSetting("Other"));

        // With no name given, the entry named ConnectionString is the one changed, as the initial
        // read shows.
        wc.SetDBConnectionString("Data Source=b");
        wc.SetDBConnectionString("Data Source=c", "Other");
        wc.SetApplicationSetting("Theme", "red");
        wc.SetApplicationSetting("Lang", "en");
        wc.Save(path);

        var saved = new WebConfig(path);
        Assert.Equal("Data Source=b", saved.GetDBConnectionString());
        Assert.Equal("Data Source=c", saved.GetDBConnectionString("Other"));
        Assert.Equal("red", saved.GetApplicationSetting("Theme"));
        Assert.Equal("en", saved.GetApplicationSetting("Lang"));
        File.Delete(path);
    }
}
