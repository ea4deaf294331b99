/*
 * Holds a process-wide dictionary shared by every service that enables full caching, and a service
 * subclass that switches the base class over to it. The reporting methods lock the dictionary and
 * compute or copy their results inside the lock, so callers get a finished list or number.
 */
using Elvavex.Config;
using Elvavex.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Elvavex.Persistency
{
    public static class PersistableCache
    {
        /// <summary>
        /// Keys come from getCacheKey, so services of different types share one key space, kept
        /// apart by the type-name prefix.
        /// </summary>
        internal static Dictionary<string, IPersistable> FullCache = new Dictionary<string, IPersistable>();

        public static IEnumerable<Tuple<string, long>> GetEntryTypesWithSize()
        {
            lock (FullCache)
            {
                // Each entry is reported as "key:TypeName" with its size; a null value counts as
                // size 0.
                return FullCache.Select(it => new Tuple<string, long>(it.Key + ":" + it.Value?.GetType().Name, getSize(it.Value))).ToList();
            }
        }
        public static long GetSize()
        {
            lock (FullCache)
            {
                return FullCache.Sum(it => getSize(it.Value));
            }
        }
        static long getSize(IPersistable entry)
        {
            if (entry == null)
                return 0;

            return DebugHelper.SizeOfObject(entry, entry.GetType());
        }
        public static int GetCount()
        {
            lock (FullCache)
            {
                return FullCache.Count();
            }
        }
    }

    public class FilePersistableServiceBaseFullCache<T> : FilePersistableServiceBase<T> where T : class, IPersistable
    {        
        public FilePersistableServiceBaseFullCache(ConfigSerializer serializer, ConfigPaths cfgPath, Microsoft.Extensions.Caching.Memory.IMemoryCache cache) : base(serializer, cfgPath, cache)
        {
            // Set in the constructor, so every cache read and write of this service goes to
            // PersistableCache.FullCache.
            useFullCache = true;            
        }
    }
}
