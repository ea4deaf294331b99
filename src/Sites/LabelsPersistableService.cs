/*
 * Stores a site's labels as one serialized dictionary per site and category, keyed by label UUID,
 * in files under the CMS data path. Every operation works out the file path from the label's site
 * and category and loads that dictionary through a static per-path cache. Changes are made to the
 * cached dictionary, and then the whole file is rewritten. A lookup that misses falls back through
 * parent sites and returns a copy retargeted to the requesting site.
 */
using Elvavex;
using Elvavex.Config;
using Elvavex.Helpers;
using Elvavex.Persistency;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Elvavex.Sites
{
    public class LabelsPersistableService : IPersistableService<Label>
    {
        protected string relativePath;
        protected ConfigSerializer serializer;

        /// <summary>
        /// Keyed by full file path and shared by all instances; an entry is added only after a file
        /// is read successfully.
        /// </summary>
        private static Dictionary<string, Dictionary<string, Label>> labelCache = new Dictionary<string, Dictionary<string, Label>>();
        public void ClearCache()
        {
        }
        private static object fileLocker = new object();
        public LabelsPersistableService(ConfigSerializer serializer, ConfigPaths cfgPath)
        {
            // Used as a format string, with the site's relative path as {0} and the dictionary
            // name as {1}.
            this.relativePath = cfgPath.GetPath(this);
            this.serializer = serializer;
        }

        protected virtual string getFilePath(Label item)
        {
            var site = new Site(item.SiteName).AsActual();
            var dictName = "labels";
            // For example, category "menu" gives "labels_menu", and a null or empty category gives
            // "labels".
            if (!string.IsNullOrEmpty(item.Category)) { dictName = $"labels_{item.Category}"; }
            var file = string.Format(relativePath, site.GetRelativePath(), dictName);
            file = file.Replace('/', Path.DirectorySeparatorChar);
            // A leading separator left here would make Path.Combine return this path alone and
            // drop the data path.
            file = CoreHelper.TrimPathStart.Replace(file, "");
            return Path.Combine(Environment.Current.CmsDataPhysicalPath, file);
        }

        private Dictionary<string, Label> loadDictionary(Label item)
        {
            var path = getFilePath(item);
            // Cached dictionaries are shared by path across all instances, and callers mutate them
            // directly, so Save and Remove change the cached copy before writing it out. The
            // static lock guards the shared cache for every instance.
            lock (fileLocker)
            {
                var ret = labelCache.GetValue(path, (Dictionary<string, Label>)null);
                if (ret != null) { return ret; }
                // A missing file yields a new empty dictionary that is not cached, so a first Save
                // writes the file and a later load reads it back.
                if (!File.Exists(path)) { return new Dictionary<string, Label>(); }
                ret = serializer.Deserialize<Dictionary<string, Label>>(File.ReadAllText(path)
                    , ex => $"Error deserialize label '{item?.Name}' from '{path}': {ex.Message}");
                labelCache.SetValue(path, ret);
                return ret;
            }
        }

        private void saveDictionary(Dictionary<string, Label> dict, Label item)
        {
            var path = getFilePath(item);
            var fi = new FileInfo(path);
            if (!fi.Directory.Exists) { fi.Directory.Create(); }
            lock (fileLocker)
            {
                File.WriteAllText(path, serializer.Serialize(dict));
            }
        }

        public void Add(Label item)
        {
            Save(item);
        }

        public IEnumerable<Label> All(Label allDummyItem)
        {
            var dict = loadDictionary(allDummyItem);
            // This is the live Values view of the cached dictionary, so later saves to the same
            // file change what a caller enumerates.
            return dict.Values;
        }

        public bool Exists(Label item)
        {
            return loadDictionary(item).ContainsKey(item.UUID);
        }

        public Label Get(Label dummy, bool throwIfNotExist = false)
        {
            var labelFromLocalization = loadDictionary(dummy).GetValue<Label, Label>(dummy.UUID, null);
            if (labelFromLocalization == null)
            {
                var site = new Site(dummy.SiteName);
                if (site.Parent != null)
                {
                    // If can't find Label it serach it in parent
                    var pl = new Label(site.Parent, dummy.Category, dummy.UUID, dummy.Value);
                    // The recursion keeps climbing until some ancestor has the UUID or a site has
                    // no parent.
                    pl = Get(pl)?.Clone<Label>();
                    if (pl != null)
                    {
                        // Only the first ancestor that supplied the label is recorded, so a copy
                        // passed down several levels keeps its true source.
                        if (string.IsNullOrEmpty(pl.OriginalSite)) { pl.OriginalSite = pl.SiteName; }
                        // The returned copy is renamed to the requesting site and flagged as not
                        // localized, so saving it later writes it into this site's file; the
                        // parent's cached label stays as it is.
                        pl.SiteName = site.FullName;
                        pl.IsLocalized = false;
                        return pl;
                    }
                }
            }
            else
            {
                labelFromLocalization.Init(dummy);
            }
            return labelFromLocalization;
        }

        public void Remove(Label item, bool deleteFiles = true)
        {
            var dict = loadDictionary(item);
            if (dict.ContainsKey(item.UUID))
            {
                dict.Remove(item.UUID);
                // The file is rewritten only when the UUID was present; removing an unknown UUID
                // changes nothing.
                saveDictionary(dict, item);
            }
        }

        public void Save(Label item)
        {
            var dict = loadDictionary(item);
            dict.SetValue(item.UUID, item);
            // An inherited copy from Get carries OriginalSite, so it stays not localized even
            // after it is saved here. The flag is set before serializing, so the written file
            // includes it.
            item.IsLocalized = string.IsNullOrEmpty(item.OriginalSite);
            saveDictionary(dict, item);
        }
    }
}
