/*
 * Checks ConfigHelper's readers against an in-memory configuration that the constructor installs
 * before each test and Dispose clears after it, covering fallbacks, typed parses, sections,
 * NameValueCollection lookups and connection strings.
 */
using System.Collections.Specialized;
using System.Configuration;
using Microsoft.Extensions.Configuration;

namespace VelraTro.Common.Tests;

[Collection(ConfigHelperCollection.Name)]
public class ConfigHelperTests : IDisposable
{
    /// <summary>
    /// Rate is written with the current culture's decimal separator, so the decimal read must parse
    /// with that culture; Wait, 00:01:30, reads as 90 seconds.
    /// </summary>
    public ConfigHelperTests() => ConfigHelper.Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
    {
        ["Name"] = "velra", ["Blank"] = " ", ["On"] = "true", ["Bad"] = "x", ["Count"] = "12",
        ["Rate"] = 1.25m.ToString(), ["Wait"] = "00:01:30", ["App:Title"] = "t", ["ConnectionStrings:Db"] = "Server=a"
    }).Build();

    public void Dispose() => ConfigHelper.Configuration = null;

    [Fact]
    public void ReadsString() => Assert.Equal("velra", ConfigHelper.GetConfigString("Name"));

    [Fact]
    public void Fallbacks()
    {
        Assert.Equal("d", ConfigHelper.GetConfigString("Missing", "d"));
        // A whitespace-only value counts as missing and yields the default.
        Assert.Equal("d", ConfigHelper.GetConfigString("Blank", "d"));
        Assert.Equal("", ConfigHelper.GetConfigString("Missing"));
        Assert.Equal("t", ConfigHelper.GetConfigString("App:Title"));
        Assert.Equal("t", ConfigHelper.GetSection("App")["Title"]);
        Assert.Equal("nv", ConfigHelper.GetConfigString(new NameValueCollection { { "Name", "nv" } }, "Name"));
        // An empty collection falls through to the configuration, whose "velra" wins over the
        // default.
        Assert.Equal("velra", ConfigHelper.GetConfigString(new NameValueCollection(), "Name", "d"));
        // With no configuration, string reads return their defaults and GetSection returns null.
        ConfigHelper.Configuration = null;
        Assert.Equal("d", ConfigHelper.GetConfigString("Name", "d"));
        Assert.Null(ConfigHelper.GetSection("App"));
    }

    [Fact]
    public void Typed()
    {
        Assert.True(ConfigHelper.GetConfigBool("On"));
        // Unparsable "x" returns the supplied default rather than false.
        Assert.True(ConfigHelper.GetConfigBool("Bad", true));
        Assert.Equal(12, ConfigHelper.GetConfigInt("Count"));
        Assert.Equal(12, ConfigHelper.GetConfigInt(new NameValueCollection(), "Count"));
        Assert.Equal(4, ConfigHelper.GetConfigInt("Bad", 4));
        Assert.Equal(1.25m, ConfigHelper.GetConfigDecimal("Rate"));
        Assert.Equal(2m, ConfigHelper.GetConfigDecimal("Missing", 2m));
        Assert.Equal(TimeSpan.FromSeconds(90), ConfigHelper.GetConfigTimeSpan("Wait"));
        // Without a default, a bad TimeSpan gives TimeSpan.Zero.
        Assert.Equal(TimeSpan.Zero, ConfigHelper.GetConfigTimeSpan("Bad"));
        Assert.Equal(TimeSpan.FromSeconds(5), ConfigHelper.GetConfigTimeSpan("Bad", TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void ConnectionStrings()
    {
        var d = new ConnectionStringSettings("x", "y");
        Assert.Equal("Server=a", ConfigHelper.GetConnectionString("Db"));
        Assert.Equal("Server=a", ConfigHelper.GetConnection("Db").ConnectionString);
        // A missing name gives "" unless a default is passed; GetConnection hands back the very
        // default object.
        Assert.Equal("", ConfigHelper.GetConnectionString("None"));
        Assert.Equal("d", ConfigHelper.GetConnectionString("None", "d"));
        Assert.Same(d, ConfigHelper.GetConnection("None", d));
    }
}
