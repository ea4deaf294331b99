/*
 * Stores items of T as JSON files under the CMS data directory, with a cache in front of the
 * files. Paths come from a template resolved once per service and formatted by the kind of item:
 * repository items by repository name, site items by site path, and all others by UUID. Get tries
 * the cache, then the file, then for site-scoped items the chain of parent sites, and caches what
 * it loads. Save settles the site ownership fields, stamps dates, writes the file and caches the
 * item, while Remove deletes the file and the cache entry. The useFullCache flag switches caching
 * from the injected IMemoryCache to the shared dictionary in PersistableCache.
 */
using Elvavex.Helpers;
using Microsoft.Extensions.Caching.Memory;
using Elvavex.Sites;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Elvavex.Persistency
{
    public class FilePersistableServiceBase<T> : IPersistableService<T> where T : class, IPersistable
    {
        /// <summary>
        /// Format template from the configured paths; the number of placeholders it uses depends on
        /// the item kind handled in GetRelativePath.
        /// </summary>
        protected string relativePath;                
        protected Config.ConfigSerializer serializer;
        protected Microsoft.Extensions.Caching.Memory.IMemoryCache cache;
        /// <summary>
        /// False uses the injected IMemoryCache; a subclass sets it to true to use
        /// PersistableCache.FullCache instead.
        /// </summary>
        protected bool useFullCache = false;
        protected Config.ConfigPaths cfgPath;
        public FilePersistableServiceBase(Config.ConfigSerializer serializer, Config.ConfigPaths cfgPath, Microsoft.Extensions.Caching.Memory.IMemoryCache cache)
        {
            this.cfgPath = cfgPath;
            // Resolved once, so the template stays fixed for the lifetime of the service.
            this.relativePath = cfgPath.GetPath(this);
            this.serializer = serializer;
            this.cache = cache;
        }

        /// <summary>
        /// Repository items fill {0} with the repository name and {1} with the UUID. Site items
        /// fill {0} with the site's relative path and {1} with the UUID, or with the parent-chain
        /// path for items that have a parent. All other items fill only {0}, with the UUID.
        /// </summary>
        public virtual string GetRelativePath(T item)
        {
            if (item == null)
                throw new Exception("Item " + typeof(T).Name +" cannot be null to get relative path.");

            string UUID = item.UUID;
            string path = relativePath;

            if (item is IRepositoryPersistable frp)
            {                
                path = string.Format(path, frp.RepositoryName, UUID);
            }
            else if (item is ISitePersistable sp)
            {
                // A Site item acts as its own site; any other site item gets a Site built from its
                // SiteName.
                Site site = sp as Site;
                if (site == null)
                    site = new Site(sp.SiteName);

                // An inherited item, one that is not localized but carries an OriginalSite,
                // resolves to the folder of the site where it is actually stored.
                if (!sp.IsLocalized && !string.IsNullOrEmpty(sp.OriginalSite))
                    site = new Site(sp.OriginalSite);

                if (sp is ISitePersistableWithParent)
                    path = string.Format(path, site.GetRelativePath(), ((ISitePersistableWithParent)item).GetRelativePath());
                else
                    path = string.Format(path, site.GetRelativePath(), UUID);
            }
            else
                path = string.Format(path, UUID);

            // Trimming both ends of the formatted path leaves exactly one slash after the prefix,
            // so "/x/y.json/" becomes "/Cms_Data/x/y.json".
            path = "/Cms_Data/" + path.Trim('/');
            return path;
        }
        public virtual string GetFilePath(T item)
        {
            // Splitting on '/' and recombining gives platform separators; the leading separator is
            // then removed so that Path.Combine with the physical root does not treat the path as
            // rooted and drop the root.
            string path = Path.Combine(GetRelativePath(item).Split('/'));
            path = CoreHelper.TrimPathStart.Replace(path, ""); // Ocistim o \ a /

            // A JSON file can have an environment variant: for a/b.json, the file
            // a/b.<EnvironmentType>.json is used when it exists under the physical data path,
            // otherwise the plain file. Length - 5 removes ".json".
            if (path.EndsWith(".json"))
            {
                string path2 = path.Substring(0, path.Length - 5) + "." + Environment.Current.EnvironmentType.ToString() + ".json";
                path2 = Path.Combine(Environment.Current.CmsDataPhysicalPath, path2);
                if (IOHelper.FileExists(path2))
                    return path2;
            }

            return Path.Combine(Environment.Current.CmsDataPhysicalPath, path);
        }

        /// <summary>
        /// Writes the stream to the item's data file, replacing any existing file; the directory
        /// must already exist, since only serialize creates directories.
        /// </summary>
        public virtual void SetData(T item, Stream stream)
        {
            string filepath = GetDataFilePath(item);

            using (FileStream fs = File.Create(filepath))
            {
                // A seekable stream is rewound so that a stream already read is still copied
                // whole; a non-seekable one is copied from its current position.
                if (stream.CanSeek)
                    stream.Seek(0, SeekOrigin.Begin);

                stream.CopyTo(fs);
                fs.Flush();
                fs.Close();
            }
        }
        public virtual string GetRelativeDataFilePath(T item)
        {
            string relativePath = GetRelativePath(item);
            // The configured paths derive the data file from the item's relative path, and the
            // result is formatted with the UUID as {0}.
            relativePath = cfgPath.GetDataFile(this, relativePath);
            relativePath = string.Format(relativePath, item.UUID);
            return relativePath;
        }
        public virtual string GetDataFilePath(T item)
        {
            string path = GetRelativeDataFilePath(item);
            // Unlike GetFilePath, this splits on both separators and never looks for an
            // environment variant.
            path = Path.Combine(path.Split('/', '\\'));
            path = CoreHelper.TrimPathStart.Replace(path, ""); // Ocistim o \ a /
            return Path.Combine(Environment.Current.CmsDataPhysicalPath, path);
        }

        /// <summary>
        /// Site-scoped and repository items are keyed per site or repository, so the same UUID in a
        /// parent and a child site gets separate entries; sites themselves are keyed by full name
        /// only.
        /// </summary>
        protected virtual string getCacheKey(T item)
        {
            // For example, a site item with UUID "u1" in site "S" gets the key "S_" + the full
            // name of T + "_u1".
            string key = typeof(T).FullName + "_" + item.UUID;
            if (item is ISitePersistable && !(item is Site))
                key = ((ISitePersistable)item).SiteName + "_" + key;
            if (item is IRepositoryPersistable repositoryItem)
                key = repositoryItem.RepositoryName + "_" + key;

            // For a Site, this replaces the key built above entirely.
            if (item is Site)
                key = "Site_" + (item as Site).FullName;

            return key;
        }

        protected virtual T getFromCache(T dummy)
        {
            // A null dummy or one without a UUID never hits the cache, so its lookup always goes
            // to the file.
            if (dummy == null || string.IsNullOrEmpty(dummy.UUID))
                return null;

            string key = getCacheKey(dummy);

            if (useFullCache)
            {                
                // The null argument is the fallback value for a missing key.
                return PersistableCache.FullCache.GetValue<T, IPersistable>(key, null);
            }
            else            
                return cache.Get<T>(key);
            
        }

        protected virtual void setToCache(T item)
        {
            // Dummies, null items and items without a UUID are never cached, so an unsaved
            // placeholder cannot take the place of a stored item.
            if (item == null || string.IsNullOrEmpty(item.UUID) || item.IsDummy)
                return;

            string key = getCacheKey(item);

            if (useFullCache)
            {
                PersistableCache.FullCache.SetValue<string, IPersistable>(key, item);
            }
            else
                cache.Set(key, item);
        }
        protected virtual void deleteFromCache(T item)
        {
            if (item == null || string.IsNullOrEmpty(item.UUID) || item.IsDummy)
                return;

            string key = getCacheKey(item);

            if (useFullCache)
            {                
                if (PersistableCache.FullCache.ContainsKey(key))
                    PersistableCache.FullCache.Remove(key);
            }
            // The memory cache entry is removed even when the full cache is in use.
            cache.Remove(key);
            
        }

        public void ClearCache()
        {
            // Reads the entry map of the registered MemoryCacheWrapper by reflection, so this
            // depends on that field keeping its name. Only keys starting with the full type name
            // are removed; site- and repository-prefixed and Site keys do not match.
            IDictionary cacheDictionary = ReflectionHelper.GetPropertyValue<IDictionary>(cache, "_cache");
            foreach (var key in cacheDictionary.Keys.Cast<object>().ToList())
            {
                if (key.ToString().StartsWith(typeof(T).FullName + "_"))
                    cache.Remove(key);
            }            
        }

        protected virtual T deserialize(string path, T dummy)
        {
            string json = File.ReadAllText(path);
            // The message callback builds the error text from the dummy's type, or from T when no
            // dummy is given.
            var item = serializer.Deserialize<T>(json, (ex) => $"Error deserialize {(dummy?.GetType() ?? typeof(T)).Name} from path '{path}': {ex.Message}");

            if (item != null)
            {
                item.IsDummy = false;
                // The dummy's UUID overrides the stored one unless it is empty or the "*" wildcard
                // used by All; dummy must not be null at this point.
                if (!string.IsNullOrEmpty(dummy.UUID) && dummy.UUID != "*")
                    item.UUID = dummy.UUID;
                // For example, a file ".../abc.json" read through a "*" dummy, whose JSON holds no
                // UUID, gets the UUID "abc".
                if (string.IsNullOrEmpty(item.UUID))
                    item.UUID = Path.GetFileNameWithoutExtension(path);

                item.Init(dummy);
            }

            // A null result reaches setToCache, which ignores it.
            setToCache(item);

            return item;
        }
        protected virtual void serialize(string path, T dummy)
        {
            string json = serializer.Serialize(dummy);
            FileInfo fi = new FileInfo(path);
            // Missing directories are created before the file is overwritten.
            if (!fi.Directory.Exists)
                fi.Directory.Create();
            File.WriteAllText(path, json);
        }

        public virtual void Add(T dummy)
        {
            // Add accepts only unsaved items; once SaveToFile has run, IsDummy is false and a
            // second Add throws.
            if (!dummy.IsDummy)
                throw new Exception("Item is not dummy for Add.");

            dummy.UtcCreationDate = DateTime.UtcNow;
            Save(dummy);
        }

        /// <summary>
        /// Clones the dummy, points it at the parent site and calls Get, which can climb further up
        /// the chain. Returns null when there is no parent or nothing is found.
        /// </summary>
        protected virtual T GetFromParentSite(ISitePersistable dummy, bool throwIfNotExist = false)
        {
            Site site = new Site(dummy.SiteName);
            if (site.Parent != null)
            {
                ISitePersistable item = (ISitePersistable)ReflectionHelper.Clone<ISitePersistable, T>(dummy, default(T));
                item.SiteName = site.Parent.FullName;
                item = (ISitePersistable)Get((T)item, throwIfNotExist);
                if (item != null)
                {
                    string originalFullName = item is ISitePersistableWithParent ? ((ISitePersistableWithParent)item).FullName : "";
                    // The found item is cloned again so that the parent's cached instance is left
                    // unchanged when its site fields are rewritten for the child.
                    item = (ISitePersistable)ReflectionHelper.Clone<ISitePersistable, T>(item, default(T));
                    // Preopnu vlastnost OriginalSite
                    if (string.IsNullOrEmpty(item.OriginalSite))
                        item.OriginalSite = item.SiteName; // V onom dummy mame najblizsi site

                    // The copy now appears to belong to the requesting site but stays unlocalized,
                    // so Save later marks it localized when it is written here.
                    item.SiteName = site.FullName;
                    item.IsLocalized = false;

                    if (item is ISitePersistableWithParent) // Aby sme zachovali identitu subitemu
                        ((ISitePersistableWithParent)item).FullName = originalFullName;

                    // Cached under the child's key, so the next Get for this site finds it without
                    // walking the chain again.
                    setToCache((T)item);

                    return (T)item;
                }
            }
            return null;
        }
        /// <summary>
        /// Order of lookup: cache, then file (or its environment variant), then parent sites for
        /// site items. When all of these fail, the method throws if asked to, otherwise it returns
        /// null.
        /// </summary>
        public virtual T Get(T dummy, bool throwIfNotExist = false)
        {
            T item = getFromCache(dummy);
            if (item != null)
                return item;

            string path = GetFilePath(dummy);
            if (File.Exists(path))
            {
                return deserialize(path, dummy);
            }
            else if (dummy is ISitePersistable sitem && !(dummy is Site) && new Site(sitem.SiteName).Parent != null) // Vlozime i do site priestoru rodica k pripade ze je vlozen v viacerych site priestoroch (je rozdielny len SiteName a OriginalSite, ak je IsLocalized == false)
            {
                // Inheritance applies only to site-scoped items other than sites; throwIfNotExist
                // is passed up the chain, and the top site throws below.
                return this.GetFromParentSite(dummy as ISitePersistable, throwIfNotExist) ?? default(T);
            }
            else
            {
                if (throwIfNotExist)
                {                    
                    throw new Exception($"Path service '{GetType().Name}' don't found dummy '{typeof(T).Name}' in path '{path}' ");
                }
                return null; // Ak neexistuje tak vraciam null
            }
        }

        /// <summary>
        /// Deletes the file that GetFilePath resolves to, which is the environment variant when one
        /// exists, and then drops the cache entry.
        /// </summary>
        public virtual void Remove(T item, bool removeFiles = true)
        {
            var path = GetFilePath(item);
            if (File.Exists(path))
                File.Delete(path);
                       
            this.deleteFromCache(item);
        }
        
        public virtual void Save(T item)
        {
            // ak je povodny site ten isty tak na null OriginalSite
            if (item is ISitePersistable iSiteItem)
            {
                // An OriginalSite equal to SiteName is cleared because the item then lives in its
                // own site; a different one means an inherited item is being written into this
                // site, so it becomes localized.
                if (!string.IsNullOrEmpty(iSiteItem.OriginalSite))
                {
                    if (iSiteItem.OriginalSite == iSiteItem.SiteName) // OriginalSite je len kvoli pripojeniu objektu
                        iSiteItem.OriginalSite = null;
                    else
                        iSiteItem.IsLocalized = true;
                }
            }
            
            // The path is taken after the site fields are settled; a localized item is written
            // under its own SiteName.
            var path = GetFilePath(item);

            // The item is cached only after the write succeeds.
            SaveToFile(item, path);
            this.setToCache(item);
        }
        public virtual void SaveToFile(T item, string path)
        {
            if (item.IsDummy)
                item.UtcCreationDate = DateTime.UtcNow;
            
            // The last-modification date is set on every save, and the creation date only while
            // the item is still a dummy.
            item.UtcLastModificationDate = DateTime.UtcNow;
            serialize(path, item);            
            item.IsDummy = false; // Uz uz nikdy nebude dummy
        }

        /// <summary>
        /// The item's UUID acts as a wildcard in the path. Items are deserialized lazily as the
        /// caller enumerates, and each one is cached.
        /// </summary>
        public virtual IEnumerable<T> All(T allItem)
        {
            var path = GetFilePath(allItem);

            var pathParts = path.Split($"{Path.DirectorySeparatorChar}{allItem.UUID}{Path.DirectorySeparatorChar}");
            if (pathParts.Length > 1)
            {                
                if (Directory.Exists(pathParts[0]))
                {
                    var subDirs = Directory.GetDirectories(pathParts[0]);
                    foreach (var subDir in subDirs)
                    {
                        var files = Directory.GetFiles(subDir, pathParts[1]);
                        foreach (var filePath in files)
                        {                                                        
                            yield return deserialize(filePath, allItem);
                        }
                    }
                }
            }
            else
            {
                // SiteName.Level1/.../UUID.ext  - get last / position
                var lastPathSeparatorIndex = path.LastIndexOf(Path.DirectorySeparatorChar);
                var partOfPath = path.Substring(0, lastPathSeparatorIndex); // SiteName.Level1/...
                if (Directory.Exists(partOfPath))
                {
                    var files = Directory.GetFiles(partOfPath, path.Substring(lastPathSeparatorIndex + 1)); // UUIS.ext
                    foreach (var filePath in files)
                    {                        
                        yield return deserialize(filePath, allItem);
                    }
                }
            }
        }

        /// <summary>
        /// A cache hit counts as existing; unlike Get, this never looks at parent sites.
        /// </summary>
        public virtual bool Exists(T item)
        {
            T itemFromCache = this.getFromCache(item);
            if (itemFromCache != null)
                return true;

            var path = GetFilePath(item);
            return File.Exists(path);
        }
    }
}
