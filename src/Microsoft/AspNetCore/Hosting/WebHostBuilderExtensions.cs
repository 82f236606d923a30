/*
 * Registers a fixed sequence of optional, reload-on-change JSON files under a "configs" folder for
 * a web host. The paths are built from the environment name and from an application name that
 * GetApplicationName derives from the hosting environment or the entry assembly.
 * ConfigOptionSetting switches the public, database and route groups on or off. Because a later
 * configuration source overrides an earlier one for the same key, the order of registration sets
 * precedence. The caller's delegate runs last.
 */
using System;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace Microsoft.AspNetCore.Hosting;

public static class HostingEnvironmentExtentions
{
    /// <summary>
    /// Returns the last-but-one dot-separated segment of the name, or the whole name if it has no
    /// dot. Examples: "Foo.Orders.Web" gives "Orders", and "Api" gives "Api".
    /// </summary>
    public static string? GetApplicationName(this IWebHostEnvironment env)
    {
        var name = string.Empty;

        if (!string.IsNullOrWhiteSpace(env.ApplicationName))
        {
            name = env.ApplicationName;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            // Used only when env.ApplicationName is blank. If there is no entry assembly, name
            // becomes null, the split below is skipped, and null is returned.
            name = Assembly.GetEntryAssembly()?.GetName()?.Name;
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            var items = name.Split('.', StringSplitOptions.RemoveEmptyEntries);
            // RemoveEmptyEntries drops empty segments, so "Orders." counts as a single segment and
            // gives "Orders".
            if (items.Length == 1)
            {
                name = items[0];
            }
            else if (items.Length > 1)
            {
                name = items[items.Length - 2];
            }
        }

        return name;
    }
}

/// <summary>
/// With the defaults, the public and database groups are loaded and the route group is not.
/// </summary>
public class ConfigOptionSetting
{
    /// <summary>
    /// Public appsettings
    /// </summary>
    public bool Public { get; set; } = true;

    /// <summary>
    /// Route appsettings
    /// </summary>
    public bool Route { get; set; } = false;

    /// <summary>
    /// Database appsettings
    /// </summary>
    public bool Database { get; set; } = true;

    public bool IgnoreEnvironment { get; set; } = false;   
}

public static class WebHostBuilderExtensions
{
    public static IWebHostBuilder ConfigureWebApiConfiguration(this IWebHostBuilder hostBuilder, Action<WebHostBuilderContext, IConfigurationBuilder>? configureDelegate, ConfigOptionSetting? optionSetting = null)
    {
        if (optionSetting == null)
        {
            // A null argument means the default toggles are used.
            optionSetting = new ConfigOptionSetting();
        }

        return hostBuilder.ConfigureAppConfiguration((WebHostBuilderContext hostingContext, IConfigurationBuilder builder) =>
        {
            var env = hostingContext.HostingEnvironment;
            var app = env.GetApplicationName();

            // Each pair loads the base file before the environment file, so for example
            // appsettings.Production.json overrides keys from appsettings.json. App-specific files
            // override the shared ones.
            builder = builder.AddJsonFile("configs/appsettings.json", optional: true, reloadOnChange: true)
                .AddJsonFile($"configs/appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true)
                .AddJsonFile($"configs/{app}/appsettings.json", optional: true, reloadOnChange: true)
                .AddJsonFile($"configs/{app}/appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true);

            if (optionSetting.Public)
            {
                builder = builder.AddJsonFile("configs/public/appsettings.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"configs/public/appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"configs/public.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"configs/public.{env.EnvironmentName}.json", optional: true, reloadOnChange: true);
            }

            // The cache group is added whatever the toggles say, and it overrides the groups added
            // before it.
            builder = builder.AddJsonFile("configs/cache/appsettings.json", optional: true, reloadOnChange: true)
                .AddJsonFile($"configs/cache/appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true)
                .AddJsonFile($"configs/cache.json", optional: true, reloadOnChange: true)
                .AddJsonFile($"configs/cache.{env.EnvironmentName}.json", optional: true, reloadOnChange: true);

            if (optionSetting.Database)
            {
                builder = builder.AddJsonFile($"configs/database/{app}/appsettings.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"configs/database/{app}/appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"configs/database/{app}.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"configs/database/{app}.{env.EnvironmentName}.json", optional: true, reloadOnChange: true);
            }
                
            // When this group is enabled it is added after every other file group, so its keys win
            // over all of them.
            if (optionSetting.Route)
            {
                builder = builder.AddJsonFile("configs/routes/appsettings.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"configs/routes/appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true)
                    .AddJsonFile("configs/route.json", optional: true, reloadOnChange: true)
                    .AddJsonFile($"configs/route.{env.EnvironmentName}.json", optional: true, reloadOnChange: true);
            }

            // The delegate gets the builder after all files are added, so any sources it adds
            // override these files.
            configureDelegate?.Invoke(hostingContext, builder);
        });
    }

    public static IWebHostBuilder ConfigureWebApiConfiguration(this IWebHostBuilder hostBuilder, ConfigOptionSetting? optionSetting = null)
    {
        // Same file set, with no extra configuration step.
        return ConfigureWebApiConfiguration(hostBuilder, null, optionSetting);
    }
}
