/*
 * Writes a set of JSON files under "configs" in a temporary content root, builds a Staging web app
 * with a given application name, and applies ConfigureWebApiConfiguration. The resulting
 * configuration is copied before the app is disposed, and the tests check which file wins for each
 * key. Application-folder files override root files, environment files override both, and
 * public.json and the database file named after the app are on by default while route.json is off.
 * A delegate runs after every file source.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace VelraTro.Common.Tests;

public class WebHostConfigurationTests
{
    /// <summary>
    /// Each key probes one layer: A the app folder, B root only, E environment files, P public, D
    /// database, R route, O a file that must not load.
    /// </summary>
    static readonly Dictionary<string, string> Files = new()
    {
        ["appsettings.json"] = """{"A":"root","B":"root","E":"root","P":"root","D":"root","R":"root"}""",
        ["appsettings.Staging.json"] = """{"E":"env"}""",
        ["Orders/appsettings.json"] = """{"A":"app","E":"app"}""",
        ["Orders/appsettings.Staging.json"] = """{"E":"app-env"}""",
        ["public.json"] = """{"P":"public"}""",
        ["database/Orders.json"] = """{"D":"orders"}""",
        ["database/Other.json"] = """{"D":"other","O":"other"}""",
        ["route.json"] = """{"R":"route"}""",
    };

    static async Task<(IConfiguration, string)> Build(string appName, Action<IWebHostBuilder> configure)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var (file, json) in Files)
        {
            var path = Path.Combine(dir, "configs", file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
        }
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        { ContentRootPath = dir, ApplicationName = appName, EnvironmentName = "Staging" });
        configure(builder.WebHost);
        IConfiguration config;
        string name;
        await using (var app = builder.Build())
        {
            // Copies the values into an in-memory configuration so they can be read after the app
            // is disposed and its folder deleted.
            config = new ConfigurationBuilder().AddInMemoryCollection(app.Configuration.AsEnumerable()).Build();
            name = app.Environment.GetApplicationName();
        }
        // The folder is deleted only after the app is disposed.
        Directory.Delete(dir, true);
        return (config, name);
    }

    [Fact]
    public async Task ApplicationFilesOverRootFiles()
    {
        var (c, name) = await Build("Company.Orders.Api", b => b.ConfigureWebApiConfiguration());
        Assert.Equal("Orders", name);
        // "Company.Orders.Api" yields "Orders". A comes from the Orders folder, B from the root
        // file, and E from the app's Staging file over both the app and root files.
        Assert.Equal(("app", "root", "app-env"), (c["A"], c["B"], c["E"]));
        // public.json and database/Orders.json are loaded, and route.json is not.
        Assert.Equal(("public", "orders", "root"), (c["P"], c["D"], c["R"]));
        // The database file for another app is never read.
        Assert.Null(c["O"]);
    }

    [Fact]
    public async Task SettingsSwitchGroups()
    {
        var (c, name) = await Build("Orders", b => b.ConfigureWebApiConfiguration(
            new ConfigOptionSetting { Public = false, Database = false, Route = true }));
        Assert.Equal("Orders", name);
        // With Public and Database off, P and D stay at their root values, and with Route on,
        // route.json sets R.
        Assert.Equal(("app", "root", "root", "route"), (c["A"], c["P"], c["D"], c["R"]));
    }

    [Fact]
    public async Task DelegateRunsLast()
    {
        string seen = null;
        var (c, _) = await Build("Company.Orders.Api", b => b.ConfigureWebApiConfiguration((ctx, cb) =>
        {
            seen = ctx.HostingEnvironment.EnvironmentName;
            cb.AddInMemoryCollection(new Dictionary<string, string> { ["A"] = "delegate", ["R"] = "delegate" });
        }, new ConfigOptionSetting { Route = true }));
        Assert.Equal("Staging", seen);
        // Values from the delegate override both the app file and route.json.
        Assert.Equal(("delegate", "delegate", "public"), (c["A"], c["R"], c["P"]));
    }
}
