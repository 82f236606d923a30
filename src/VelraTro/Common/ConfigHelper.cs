/*
 * Reads settings and connection strings from the classic app.config through ConfigurationManager
 * first, then falls back to the IConfiguration assigned to Configuration, and then to the caller's
 * default. Every string lookup ends in GetConfigString(NameValueCollection, string, string). The
 * bool, decimal, int and TimeSpan getters convert that result with ToBoolean, ToDecimal, ToInt and
 * ToTimeSpan, passing their default along. The host must set Configuration before any fallback can
 * return a value.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace VelraTro.Common
{
    public sealed class ConfigHelper
    {
        /// <summary>
        /// Captured once when the class is initialized, so the parameterless lookups always read
        /// this collection.
        /// </summary>
        private static readonly NameValueCollection _appSettings = System.Configuration.ConfigurationManager.AppSettings;

        /// <summary>
        /// Only code in this assembly can read it, while any caller can set it; while it is null,
        /// GetSection returns null and every fallback is skipped.
        /// </summary>
        public static IConfiguration Configuration { internal get; set; } = null;

        public static IServiceProvider ServiceProvider { get; set; }

        public static IConfigurationSection GetSection(string key)
        {
            return Configuration?.GetSection(key);
        }

        public static string GetConfigString(string key)
        {
            return GetConfigString(_appSettings, key, string.Empty);
        }

        public static string GetConfigString(string key, string defaultValue)
        {
            return GetConfigString(_appSettings, key, defaultValue);
        }

        public static string GetConfigString(NameValueCollection appSettings, string key, string defaultValue)
        {
            // With a null collection the value starts as the default, so a non-blank default skips
            // the IConfiguration lookups. For example, GetConfigString(null, "Port", "80") returns
            // "80" without reading Configuration.
            var value = appSettings == null ? defaultValue : appSettings[key];
            if (string.IsNullOrWhiteSpace(value))
            {
                // This branch runs only when the section object is also a NameValueCollection.
                if (GetSection("appSettings") is NameValueCollection appsettings)
                {
                    value = appsettings.Get(key);
                }

                if (string.IsNullOrWhiteSpace(value))
                {
                    // The key is used as an IConfiguration path, so "Logging:Level" reads a nested
                    // value; a section that only has children has a null Value.
                    value = GetSection(key)?.Value;
                }
            }

            // Whitespace-only values count as missing and are replaced by the default.
            if (string.IsNullOrWhiteSpace(value))
            {
                value = defaultValue;
            }

            return value;
        }

        public static string GetConfigString(NameValueCollection appSettings, string key)
        {
            return GetConfigString(appSettings, key, string.Empty);
        }

        public static ConnectionStringSettings GetConnection(string key)
        {
            return GetConnection(key, null);
        }

        public static ConnectionStringSettings GetConnection(string key, ConnectionStringSettings defaultValue)
        {
            var conn = System.Configuration.ConfigurationManager.ConnectionStrings[key];

            // The app.config entry wins unless it is missing, or is blank while Configuration is
            // set. Example: an empty app.config "Main" plus ConnectionStrings:Main = "X" in
            // IConfiguration yields new settings for "Main" with "X". With Configuration null, the
            // blank entry is returned as it is.
            if (conn == null || (string.IsNullOrWhiteSpace(conn.ConnectionString) && Configuration != null))
            {
                var connectionString = Configuration?.GetConnectionString(key);
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    conn = new ConnectionStringSettings(key, connectionString);
                }
            }

            return conn ?? defaultValue;
        }

        public static string GetConnectionString(string key)
        {
            return GetConnection(key)?.ConnectionString ?? string.Empty;
        }

        public static string GetConnectionString(string key, string defaultValue)
        {
            string connectionString = GetConnection(key)?.ConnectionString;
            // A blank connection string, whether from a blank entry or from no entry at all,
            // becomes the default.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                connectionString = defaultValue;
            }
            return connectionString;
        }

        public static bool GetConfigBool(string key, bool defaultValue = false)
        {
            return GetConfigString(key).ToBoolean(defaultValue);
        }

        public static bool GetConfigBool(NameValueCollection appSettings, string key, bool defaultValue = false)
        {
            return GetConfigString(appSettings, key, string.Empty).ToBoolean(defaultValue);
        }

        public static decimal GetConfigDecimal(string key, decimal defaultValue = 0m)
        {
            return GetConfigString(key).ToDecimal(defaultValue);
        }

        public static decimal GetConfigDecimal(NameValueCollection appSettings, string key, decimal defaultValue = 0m)
        {
            return GetConfigString(appSettings, key, string.Empty).ToDecimal(defaultValue);
        }

        public static int GetConfigInt(string key, int defaultValue = 0)
        {
            return GetConfigString(key).ToInt(defaultValue);
        }

        public static int GetConfigInt(NameValueCollection appSettings, string key, int defaultValue = 0)
        {
            return GetConfigString(appSettings, key).ToInt(defaultValue);
        }

        public static TimeSpan GetConfigTimeSpan(string key, TimeSpan? defaultValue = null)
        {
            return GetConfigString(key).ToTimeSpan(defaultValue);
        }

        public static TimeSpan GetConfigTimeSpan(NameValueCollection appSettings, string key, TimeSpan? defaultValue = null)
        {
            return GetConfigString(appSettings, key, string.Empty).ToTimeSpan(defaultValue);
        }
    }
}
