/*
 * File-persisted site store, fully cached, that exposes the site tree. ChildSites queries the base
 * store with a Site built from the parent and the name "*", and AllSites walks that relation
 * starting from a null parent.
 */
using System.Collections.Generic;
using System.Linq;
using Elvavex.Config;
using Elvavex.Sites;
using Microsoft.Extensions.Caching.Memory;

namespace Elvavex.Persistency;

public class SiteManager : FilePersistableServiceBase<Site> , ISiteManager
{
    public SiteManager(ConfigSerializer serializer, ConfigPaths cfgPath, IMemoryCache cache)
        : base(serializer, cfgPath, cache)
    {
        useFullCache = true;
    }

    public bool IsOnline(Site item)
    {
        return true;
    }

    public IEnumerable<Site> ChildSites(Site item)
    {
        return base.All(new Site(item, "*"));
    }

    public void Offline(Site item)
    {
        throw new System.NotImplementedException();
    }

    public void Online(Site item)
    {
        throw new System.NotImplementedException();
    }

    private IEnumerable<Site> allDescendants(Site dummy)
    {
        // The walk is depth-first and lazy: each site is yielded before its descendants, and
        // children are queried only as enumeration reaches them.
        var childs = ChildSites(dummy);
        foreach (var site in childs)
        {
            yield return site;
            foreach (var s in allDescendants(site))
                yield return s;
        }
    }

    public IEnumerable<Site> AllSites()
    {
        return allDescendants(null);
    }
}
