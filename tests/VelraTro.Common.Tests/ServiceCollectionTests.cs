/*
 * Checks that GetConfigObject binds an IConfiguration registered in the collection and falls back
 * to the static ConfigHelper.Configuration when none is registered. Also checks that GetService on
 * an IServiceCollection returns only registrations made with an instance, and that
 * GetRequiredService throws for anything else.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.Common.Tests;

/// <summary>
/// Shares a test collection with the other users of the static ConfigHelper, so they do not run in
/// parallel with it.
/// </summary>
[Collection(ConfigHelperCollection.Name)]
public class ServiceCollectionTests
{
    public class Options { public string Name { get; set; } public int Port { get; set; } }

    static IConfigurationRoot Root(string name, string port) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string> { ["Name"] = name, ["Port"] = port }).Build();

    [Fact]
    public void GetConfigObjectBindsRegisteredConfiguration()
    {
        var services = new ServiceCollection().AddSingleton<IConfiguration>(Root("api", "8080"));
        var options = services.GetConfigObject<Options>();
        Assert.Equal(("api", 8080), (options.Name, options.Port));
    }

    [Fact]
    public void GetConfigObjectFallsBackToConfigHelper()
    {
        // Static state; the finally block resets it to null so no other test sees this value.
        ConfigHelper.Configuration = Root("shared", "1");
        try
        {
            var registered = new ServiceCollection().AddSingleton<IConfiguration>(Root("own", "2"));
            // A registered configuration wins over ConfigHelper.
            Assert.Equal("own", registered.GetConfigObject<Options>().Name);
            var options = new ServiceCollection().GetConfigObject<Options>();
            Assert.Equal(("shared", 1), (options.Name, options.Port));
        }
        finally
        {
            ConfigHelper.Configuration = null;
        }
    }

    [Fact]
    public void GetServiceSeesOnlyInstances()
    {
        var instance = new Options();
        // AddSingleton<Exception>() registers a type with no instance to return.
        var services = new ServiceCollection().AddSingleton(instance).AddSingleton<Exception>();
        Assert.Same(instance, services.GetService<Options>());
        Assert.Same(instance, services.GetRequiredService<Options>());
        Assert.Null(services.GetService<Exception>());
        // The required form throws InvalidOperationException both for a type-only registration and
        // for a type never registered.
        Assert.Throws<InvalidOperationException>(() => services.GetRequiredService<Exception>());
        Assert.Throws<InvalidOperationException>(() => services.GetRequiredService<string>());
    }
}
