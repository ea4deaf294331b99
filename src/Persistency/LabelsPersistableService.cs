/*
 * Stores labels per site and category in one JSON dictionary file each, rather than one file per
 * item. The service maps a label to its file, and a static map keeps one LabelsCache per file
 * path, shared by all service instances. Each LabelsCache holds its file's dictionary in memory,
 * reloads it when a watcher reports a write, and writes the whole dictionary back on Save. Get
 * falls back to parent sites and, when forced, saves a missing label into the requesting site.
 */
using Elvavex.Helpers;
using Elvavex.Sites;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Elvavex.Persistency
{
    public class LabelsCache : IDisposable
    {
        public string FilePath { get; set; }
        public FileSystemWatcher Watcher { get; private set; }
        public Dictionary<string, Label> Labels { get; private set; }
        /// <summary>
        /// Serializes reloads, saves and the service's changes, so a reload cannot replace Labels
        /// in the middle of an update.
        /// </summary>
        internal object fileLocker = new object();

        /// <summary>
        /// The directory is created so the watcher can attach; a missing file yields an empty
        /// dictionary without creating the file, and an existing one is loaded right away through
        /// the change handler.
        /// </summary>
        public LabelsCache(string filePath)
        {
            this.FilePath = filePath;
            if (!Directory.Exists(Path.GetDirectoryName(FilePath)))
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));

            this.Watcher = new FileSystemWatcher();
            this.Watcher.Path = Path.GetDirectoryName(filePath);
            this.Watcher.Filter = Path.GetFileName(filePath);
            this.Watcher.NotifyFilter = NotifyFilters.LastWrite;
            this.Watcher.Changed += Watcher_Changed;
            this.Watcher.EnableRaisingEvents = true;

            if (!File.Exists(FilePath))
                this.Labels = new Dictionary<string, Label>();
            else
                Watcher_Changed(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, filePath, null));
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (fileLocker)
            {
                // Events are off while reading and are turned back on in finally, even if
                // deserialization throws.
                this.Watcher.EnableRaisingEvents = false;
                try
                {
                    var serializer = Environment.GetService<Config.ConfigSerializer>(null, false);
                    int attempts = 0;
                    // Up to 10 attempts, 200 ms apart, about 2 seconds in total, for a file still
                    // locked by its writer, or emptied by a writer that has not written it yet where
                    // files are not locked. Non-IO errors are not caught. If every attempt fails,
                    // the old Labels stay in place.
                    while (attempts < 10)
                    {
                        try
                        {
                            using (FileStream fs = File.OpenRead(FilePath))
                            {
                                // A zero-length file is treated like a locked one and retried.
                                if (fs.Length == 0) throw new IOException($"'{FilePath}' is being written.");
                                this.Labels = serializer.DeserializeStream<Dictionary<string, Label>>(fs, (ex) => $"Error deserialize Labels from '{FilePath}': {ex.Message}");
                            }
                            break;
                        }
                        catch (IOException)
                        {
                            System.Threading.Thread.Sleep(200);
                        }
                        attempts++;
                    }
                }
                finally
                {
                    this.Watcher.EnableRaisingEvents = true;
                }
            }
        }

        public void Dispose()
        {
            Watcher.EnableRaisingEvents = false;
            Watcher.Dispose();
        }

        public void Save()
        {
            lock (fileLocker)
            {
                // Events are off while this write runs, so it does not trigger a reload through
                // the watcher during the write; the whole dictionary overwrites the file.
                this.Watcher.EnableRaisingEvents = false;
                try
                {
                    var serializer = Environment.GetService<Config.ConfigSerializer>(null, false);
                    File.WriteAllText(FilePath, serializer.Serialize(Labels));
                }
                finally
                {
                    this.Watcher.EnableRaisingEvents = true;
                }
            }
        }
    }

    public class LabelsPersistableService : IPersistableService<Label>
    {
        /// <summary>
        /// Template with {0} as the site's relative path and {1} as the file base name.
        /// </summary>
        protected string relativePath;
        /// <summary>
        /// Disposes every watcher and empties the static map for all instances, so the next access
        /// reloads from disk with a new watcher.
        /// </summary>
        public void ClearCache()
        {
            lock (labelCache)
            {
                foreach (var lc in labelCache.Values)
                    lc.Dispose();

                labelCache.Clear();
            }
        }

        static Dictionary<string, LabelsCache> labelCache = new Dictionary<string, LabelsCache>();
        /// <summary>
        /// Process-wide switch used as the default for the public Get.
        /// </summary>
        public static bool ForceCreateLabels = false;

        public LabelsPersistableService(Config.ConfigPaths cfgPath)
        {            
            this.relativePath = cfgPath.GetPath(this);
        }

        protected virtual string getFilePath(Label item)
        {
            Site site = new Site(item.SiteName).AsActual(); // Predpokladame ze labelsy su nahravane per Site
            string categoryPaths = "labels";
            // For example, category "menu" gives "labels_menu", and no category gives "labels".
            if (!string.IsNullOrEmpty(item.Category))
                categoryPaths = "labels_" + item.Category;

            string path = string.Format(relativePath, site.GetRelativePath(), categoryPaths);

            path = CoreHelper.TrimPathStart.Replace(path, ""); // Ocistim o \ a /
            path = "/Cms_Data/" + path;
            path = Environment.Current.MapDataPath(path);
            return path;
        }

        LabelsCache loadDictionary(Label item)
        {
            // The lock on the static map stops two threads from creating two caches, and two
            // watchers, for one file.
            lock (labelCache)
            {
                var filePath = getFilePath(item);
                var dictionary = labelCache.GetValueOrDefault(filePath);
                if (dictionary == null)
                {
                    dictionary = new LabelsCache(filePath);
                    labelCache.Add(filePath, dictionary);
                }

                return dictionary;
            }
        }

        public void Add(Label item)
        {
            Save(item);
        }

        public IEnumerable<Label> All(Label allDummyItem)
        {
            var dictionary = loadDictionary(allDummyItem);
            // Returns the live values of the in-memory dictionary, neither copied nor locked.
            return dictionary.Labels.Values;
        }

        public bool Exists(Label item)
        {
            var dictionary = loadDictionary(item);
            // Checks only this site's file; unlike Get, it does not look at parent sites.
            return dictionary.Labels.ContainsKey(item.UUID);
        }
        public Label Get(Label dummy, bool throwIfNotExist = false) => Get(dummy, throwIfNotExist, ForceCreateLabels);

        Label Get(Label dummy, bool throwIfNotExist, bool forceCreateLabels)
        {
            var dictionary = loadDictionary(dummy);

            var label = dictionary.Labels.GetValue(dummy.UUID);
            if (label == null)
            {
                Site site = new Site(dummy.SiteName);
                if (site.Parent != null)
                {
                    // Parent labels are found by walking up one site at a time, creating none; the
                    // result is cloned so the parent's stored instance is not changed.
                    var pl = new Label(site.Parent, dummy.Category, dummy.UUID, dummy.Value);
                    // A parent label is returned before the force-create step below, so an
                    // inherited label is never created in the child here.
                    pl = this.Get(pl, false, false)?.Clone<Label>();
                    if (pl != null)
                    {
                        if (string.IsNullOrEmpty(pl.OriginalSite))
                            pl.OriginalSite = pl.SiteName;

                        pl.SiteName = site.FullName;
                        pl.IsLocalized = false;
                        return pl;
                    }
                }
            }
            else
                label.Init(dummy);

            if (label == null && forceCreateLabels)
            {
                // The dummy is stored and then read back. Because Save sets IsLocalized from
                // OriginalSite, a new label without an OriginalSite comes back not localized and
                // is adjusted and saved again below.
                this.Save(dummy);
                label = this.Get(dummy);
                if (label != null && (!(label.SiteName == dummy.SiteName && label.IsLocalized) || label.IsDummy))
                {
                    // A label that is still a dummy gets no OriginalSite; any other label records
                    // the site it was read from.
                    label.OriginalSite = label.IsDummy ? null : label.SiteName;
                    label.SiteName = dummy.SiteName;
                    label.IsLocalized = true; 
                    label.Save();
                }
            }

            if (label == null && throwIfNotExist)
                throw new Exception($"Namnalezen label '{dummy.UUID}' v {dummy.Category}'");

            return label;
        }   
        
        public void Remove(Label item, bool deleteFiles = true)
        {
            var dictionary = loadDictionary(item);
            lock (dictionary.fileLocker)
            if (dictionary.Labels.ContainsKey(item.UUID))
            {
                dictionary.Labels.Remove(item.UUID);
                dictionary.Save();
            }
        }
        public void Save(Label item)
        {
            var dictionary = loadDictionary(item);            
            // The file's lock keeps the change and the write together, apart from a reload.
            lock (dictionary.fileLocker)
            {
                dictionary.Labels.SetValue(item.UUID, item);
                // The stored entry is the same instance, so this flag is part of what is written.
                item.IsLocalized = !string.IsNullOrEmpty(item.OriginalSite);
                dictionary.Save();
            }
        }
    }
}
