/*
 * Wraps one process-wide IMemoryCache behind static store, retrieve and remove calls. The Store
 * overloads set entries with no expiry, with an absolute time or a span from now, or with a
 * file-change token that expires the entry when a watched file changes. GetAllKeys and Flush
 * enumerate the current entries through GetCacheItems.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace VelraTro.Common
{
    internal static class CacheHelper
    {
        /// <summary>
        /// Resolved once, when the class is first used, from the services of whatever request is
        /// current at that moment; if that yields null, the static constructor creates a standalone
        /// MemoryCache with default options.
        /// </summary>
        private static readonly IMemoryCache _memoryCache = Microsoft.AspNetCore.Http.HttpContextExtentions.GetService<IMemoryCache>(System.Web.HttpContext.Current);

        static CacheHelper()
        {
            if (_memoryCache == null)
            {
                _memoryCache = new MemoryCache(new MemoryCacheOptions());
            }
        }

        internal static void Remove(string key)
        {
            _memoryCache.Remove(key);
        }

        internal static void Store(string key, object value)
        {
            _memoryCache.Set(key, value);
        }

        internal static void Store(string key, object value, DateTimeOffset expiration)
        {
            _memoryCache.Set(key, value, expiration);
        }

        internal static void Store(string key, object value, DateTime expiration)
        {
            // DateTimeOffset takes its offset from the DateTime's Kind: Utc values get a zero
            // offset, while Local and Unspecified values get the machine's local offset.
            _memoryCache.Set(key, value, new DateTimeOffset(expiration));
        }

        internal static void Store(string key, object value, TimeSpan expiration)
        {
            // The span counts from the moment of the call and does not slide on access.
            _memoryCache.Set(key, value, expiration);
        }

        /// <summary>
        /// Entry expires when the watched file changes. A null value removes the key instead of
        /// storing null. The file provider is disposed when the entry leaves the cache.
        /// </summary>
        internal static void Store(string key, object value, string filename)
        {
            if (value != null)
            {
                // Watching needs a provider rooted at the file's directory, and the file is then
                // named relative to that directory.
                PhysicalFileProvider fileProvider = new PhysicalFileProvider(Path.GetDirectoryName(filename));

                _memoryCache.Set(key, value, new MemoryCacheEntryOptions().AddExpirationToken(fileProvider.Watch(Path.GetFileName(filename)))
                    .RegisterPostEvictionCallback((k, v, reason, state) => ((IDisposable)state).Dispose(), fileProvider));
            }
            else
            {
                _memoryCache.Remove(key);
            }
        }

        internal static void Store(string key, object value, string[] filenames)
        {
            if (value != null)
            {
                // One provider for each distinct directory, all disposed when the entry leaves the cache.
                var fileProviders = filenames.Select(Path.GetDirectoryName).Distinct().Select(directory => new PhysicalFileProvider(directory)).ToList();
                CompositeFileProvider fileProvider = new CompositeFileProvider(fileProviders);

                // Each file name is watched on its own, and a change to any of them expires the entry.
                var changeToken = new CompositeChangeToken(filenames.Select(Path.GetFileName).Distinct().Select(fileProvider.Watch).ToList());
                _memoryCache.Set(key, value, new MemoryCacheEntryOptions().AddExpirationToken(changeToken)
                    .RegisterPostEvictionCallback((k, v, reason, state) => ((List<PhysicalFileProvider>)state).ForEach(provider => provider.Dispose()), fileProviders));
            }
            else
            {
                _memoryCache.Remove(key);
            }
        }

        internal static T Retrieve<T>(string key)
        {
            return _memoryCache.Get<T>(key);
        }

        internal static List<string> GetAllKeys()
        {
            var entries = GetCacheItems();

            var list = new List<string>();

            if (entries == null)
            {
                return list;
            }

            foreach (DictionaryEntry entry in entries)
            {
                // Each key is turned into text with ToString, so non-string keys are listed by
                // their string form.
                list.Add(entry.Key.ToString());
            }

            return list;
        }

        internal static void Flush()
        {
            var entries = GetCacheItems();

            if (entries != null && entries.Count > 0)
                foreach (DictionaryEntry entry in entries)
                {
                    _memoryCache.Remove(entry.Key);
                }
        }

        private static IDictionary GetCacheItems()
        {
            // Reads the private _entries field of the concrete cache type. If the field is missing
            // or is not an IDictionary, null comes back, so GetAllKeys gives an empty list and
            // Flush removes nothing.
            var items = _memoryCache.GetType().GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(_memoryCache);
            return items as IDictionary;
        }
    }
}
