/*
 * Process-wide string cache over MemoryCache.Default with sliding expiration, used to remember
 * resolved addresses by address key.
 */
using System;
using System.Runtime.Caching;

namespace DorreBex
{
    class MCache
    {
        private static MemoryCache cache = MemoryCache.Default;
        /// <summary>
        /// Five-minute sliding policy, used only by the two-argument Add.
        /// </summary>
        private static CacheItemPolicy policy = new CacheItemPolicy() { SlidingExpiration = new TimeSpan(0, 5, 0) };

        public static bool Add(string key, string value)
        {
            if (key == null || value == null)
            {
                return false;
            }
            //Data is kept in cache for 5 minutes after the last access
            return cache.Add(key, value, policy);
        }

        /// <summary>
        /// Takes the sliding window in minutes; null keys or values are refused, and an existing
        /// key is left unchanged with false returned.
        /// </summary>
        public static bool Add (string key, string value, int minutes)
        {
            if (key == null || value == null)
            {
                return false;
            }
            var Policy = new CacheItemPolicy() { SlidingExpiration = new TimeSpan(0, minutes, 0) };
            return cache.Add(key, value, Policy);
        }

        /// <summary>
        /// NULL if Key not exists
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string Get(string key)
        {
            // Null for a missing key and also for a stored value that is not a string.
            return cache[key] as string;
        }
    }
}
