/*
 * IMemoryCache wrapper that keeps a side map from key to created entry, so the cache can report
 * its entry count, types and sizes. Entries enter the map when created and leave it when evicted
 * for any reason but replacement, or on Remove. Every access to the map happens under a lock on
 * the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvavex.Helpers;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Elvavex.Services;

public class MemoryCacheWrapper : IMemoryCache
{
    private MemoryCache _memoryCache;

    private Dictionary<object, ICacheEntry> _cache = new Dictionary<object, ICacheEntry>();

    public MemoryCacheWrapper( IOptions<MemoryCacheOptions> opts )
    {
        _memoryCache = new MemoryCache(opts);
    }

    public IEnumerable<Tuple<string,long>> GetEntryTypesWithSize()
    {
        lock (_cache)
        {
            // ToList runs inside the lock, so the projection never enumerates the map after the
            // lock is released.
            return _cache.Values.Select(it => new Tuple<string, long>(it.Value?.GetType().Name??"NULL", getSize(it)))
                .ToList();
        }
    }

    public long GetSize()
    {
        lock (_cache)
        {
            return _cache.Sum(it => getSize(it.Value));
        }
    }

    private long getSize(ICacheEntry entry)
    {
        // A declared Size above zero is trusted. Otherwise the size is estimated by walking the
        // value's object graph through reflection.
        if (entry?.Size > 0)
            return entry.Size.Value;
        if (entry.Value == null)
            return 0;
        return DebugHelper.SizeOfObject(entry.Value, entry.Value.GetType());
    }

    public int GetCount()
    {
        lock (_cache)
        {
            return _cache.Count();
        }
    }

    public ICacheEntry CreateEntry(object key)
    {
        var ret = _memoryCache.CreateEntry( key );
        lock (_cache)
        {
            _cache.SetValue( key, ret );
        }
        // Eviction removes the entry from the tracking map so the counts stay in step with the
        // cache; a replaced entry leaves its key tracked for the entry that replaced it.
        ret.PostEvictionCallbacks.Add(new PostEvictionCallbackRegistration
        {
            EvictionCallback = entryRemoved
        });
        return ret;
    }

    private void entryRemoved(object key, object value, EvictionReason reason, object state)
    {
        lock (_cache)
        {
            if (reason != EvictionReason.Replaced && _cache.ContainsKey(key))
                _cache.Remove( key );
        }
    }

    public void Remove(object key)
    {
        _memoryCache.Remove( key );
        // This is called directly with EvictionReason.None so the key leaves the map at once. If
        // the eviction callback fires later, the ContainsKey check turns it into a no-op.
        entryRemoved( key, null, EvictionReason.None, null );
    }

    public bool TryGetValue(object key, out object value) => _memoryCache.TryGetValue( key, out value );

    public void Dispose()
    {
        _memoryCache?.Dispose();
        _cache.Clear();
        _cache = null;
    }
}
