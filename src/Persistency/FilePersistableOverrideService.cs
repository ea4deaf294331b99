/*
 * Exposes a file-backed service for type T through the interface for its base type S. Each
 * explicit interface member casts the incoming S to T and calls the matching inherited member, so
 * caching, paths and file handling all come from the base class. Passing an S that is not a T
 * makes the cast throw InvalidCastException.
 */
using Elvavex.Helpers;
using Microsoft.Extensions.Caching.Memory;
using System.Collections;
using System.Collections.Generic;

namespace Elvavex.Persistency
{
    public class FilePersistableOverrideService<S, T> : FilePersistableServiceBase<T>, IPersistableService<S> where S : class, IPersistable where T : class, S
    {
        public FilePersistableOverrideService(Config.ConfigSerializer serializer, Config.ConfigPaths cfgPath, IMemoryCache cache) : base(serializer, cfgPath, cache)
        {                        
        }

        S IPersistableService<S>.Get(S dummy, bool throwIfNotExist)
        {
            return Get((T)dummy, throwIfNotExist);
        }

        void IPersistableService<S>.Add(S item)
        {
            Add((T)item);
        }

        void IPersistableService<S>.Save(S item)
        {
            Save((T)item);
        }

        void IPersistableService<S>.Remove(S item, bool removeFiles)
        {
            Remove((T)item, removeFiles);
        }

        bool IPersistableService<S>.Exists(S item)
        {
            return Exists((T)item);
        }

        /// <summary>
        /// The inherited All yields T items, which are returned as S because IEnumerable is
        /// covariant for reference types.
        /// </summary>
        IEnumerable<S> IPersistableService<S>.All(S allDummyItem)
        {
            return this.All((T)allDummyItem);
        }
    }    
}
