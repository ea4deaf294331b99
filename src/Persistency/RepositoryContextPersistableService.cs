/*
 * Persists ContentBase-derived items in a per-repository database through RepositoryDbContext,
 * creating a new context for each call and disposing it before returning. The repository comes
 * from the item, falling back to the configured options. The descendant service handles a base
 * type B and a derived type T together: items that are T go through the inherited members, and all
 * others go through an inner service for B. Nothing is cached, so ClearCache does nothing.
 */
using Elvavex.Contents;
using Elvavex.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Elvavex.Persistency
{
    public class RepositoryContextPersistableOptions
    {
        public virtual string RepositoryName { get; set; }
        public RepositoryContextPersistableOptions()
        {

        }
    }

    public class RepositoryContextPersistableService<T> : IPersistableService<T> where T : ContentBase
    {
        RepositoryContextPersistableOptions options;
        PersistableFileDeleteService fileDeleteService;

        public RepositoryContextPersistableService(RepositoryContextPersistableOptions options, PersistableFileDeleteService fileDeleteService)
        {
            this.options = options;
            this.fileDeleteService = fileDeleteService;
        }

        protected virtual string getRepository(T dummy)
        {
            // A null dummy or an empty Repository falls back to options.RepositoryName.
            return (dummy != null && !string.IsNullOrEmpty(dummy.Repository)) ? dummy.Repository : options.RepositoryName;
        }

        public T Get(T dummy, bool throwIfNotExist = false)
        {
            using (var db = RepositoryDbContext.Create(this.getRepository(dummy)))
            {
                // Only the UUID is matched; the context is disposed on return, so later changes to
                // the item are not tracked.
                T item = db.Set<T>().Where(it => it.UUID == dummy.UUID).FirstOrDefault();

                if (item == null && throwIfNotExist)
                    throw new Exception($"Nenalezen objekt '{typeof(T).Name}' s UUID '{dummy.UUID}'");

                return item;
            }            
        }

        public void Add(T item)
        {
            this.Save(item);
        }

        public void Save(T item)
        {                       
            using (var db = RepositoryDbContext.Create(this.getRepository(item)))
            {
                db.Save(item);
                db.SaveChanges();
            }            
        }

        public void Remove(T item, bool removeFiles = true)
        {
            using (var db = RepositoryDbContext.Create(this.getRepository(item)))
            {
                // The item is reloaded by UUID in this context so that Remove works on a tracked
                // entity; if none is found, nothing is deleted and no files are removed.
                item = db.Set<T>().Where(it => it.UUID == item.UUID).FirstOrDefault();
                if (item != null)
                {
                    db.Set<T>().Remove(item);                    
                    db.SaveChanges();
                    // Files are removed only after SaveChanges has succeeded.
                    if (removeFiles)
                        this.fileDeleteService.RemoveFiles(this, item);
                }
            }
        }

        public bool Exists(T item)
        {
            using (var db = RepositoryDbContext.Create(this.getRepository(item)))
            {
                return  db.Set<T>().Any(it => it.UUID == item.UUID);
            }
        }

        public IEnumerable<T> All(T allDummyItem)
        {
            using (var db = RepositoryDbContext.Create(this.getRepository(allDummyItem)))
            {
                // The dummy only picks the repository; ToList loads every row before the context
                // is disposed, since a deferred query would fail afterwards.
                return db.Set<T>().ToList();
            }
        }

        public void ClearCache()
        {
        }
    }

    /// <summary>
    /// Lets one registration serve both the base type B and the derived type T, with each call
    /// routed by the runtime type of the item.
    /// </summary>
    public class RepositoryContextPersistableDescendantService<B,T> : RepositoryContextPersistableService<T>, IPersistableService<B> where B : ContentBase where T : ContentBase, B
    {
        RepositoryContextPersistableService<B> baseService;
        PersistableFileDeleteService fileDeleteService;
        public RepositoryContextPersistableDescendantService(RepositoryContextPersistableOptions options, PersistableFileDeleteService fileDeleteService) : base(options, fileDeleteService)
        {
            this.baseService = new RepositoryContextPersistableService<B>(options, fileDeleteService);
            this.fileDeleteService = fileDeleteService;
        }

        public B Get(B dummy, bool throwIfNotExist = false)
        {
            // Get always goes through the service for B, even when the dummy is a T.
            return baseService.Get(dummy, throwIfNotExist);
        }

        public void Add(B item)
        {            
            if (item is T)
                base.Add((T)item);
            else
                baseService.Add(item);
        }

        public void Save(B item)
        {
            if (item is T)
                base.Save((T)item);
            else
                baseService.Save(item);
        }

        public void Remove(B item, bool removeFiles = true)
        {
            if (item is T)
                base.Remove((T)item, removeFiles);
            else
                baseService.Remove(item, removeFiles);
        }

        public bool Exists(B item)
        {
            if (item is T)
                return base.Exists((T)item);
            else
                return baseService.Exists(item);
        }

        public IEnumerable<B> All(B allDummyItem)
        {
            // A T dummy lists only the set of T; any other dummy lists the set of B.
            if (allDummyItem is T)
                return base.All((T)allDummyItem);
            else
               return  baseService.All(allDummyItem);
        }
    }
}
