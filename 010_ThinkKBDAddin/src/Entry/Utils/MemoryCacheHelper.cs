/*
 * Stores and reads objects in the process-wide MemoryCache.Default with an absolute expiry,
 * measured in seconds from the call and defaulting to 10. After that, Get returns null.
 */
using System;
using System.Runtime.Caching;

namespace ThinkKBDAddin.Entry.Utils
{
    public static class MemoryCacheHelper
    {
        public static void Set(string key, object obj,int seconds = 10)
        {
            var cache = MemoryCache.Default;

            var cacheItemPolicy = new CacheItemPolicy { AbsoluteExpiration = DateTime.Now.AddSeconds(seconds) };
            cache.Set(key, obj, cacheItemPolicy);
        }

        /// <summary>
        /// A missing key and a stored value of another type both return null.
        /// </summary>
        public static T Get<T>(string key) where T : class
        {
            var cache = MemoryCache.Default;
            try
            {
                return (T)cache[key];
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
