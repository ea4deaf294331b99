/*
 * Maps persistable services to file path patterns and registers those services for dependency
 * injection. GetPath picks a pattern by the service's runtime type. It falls back first to a
 * ConfigPathAttribute and then to the config interface of the stored type. The {0} and {1}
 * placeholders are left for callers to fill. GetDataFile and GetFilesForDelete are virtual hooks:
 * the base versions throw and yield nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvavex.Services;
using Elvavex.Persistency;
using Elvavex.Helpers;
using Elvavex.Sites;
using Elvavex.Contents;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Config;

public class ConfigPaths
{

    /// <summary>
    /// Every registration is transient, so each resolve builds a new service. SiteManager is
    /// registered separately under both interfaces, so resolving each one gives its own instance.
    /// </summary>
    public static void RegisterServices(IServiceCollection services)
    {
        services.AddTransient<PersistableFileDeleteService>();
        services.AddTransient<IPersistableService<SystemConfig>, FilePersistableServiceBaseFullCache<SystemConfig>>();
        services.AddTransient<IPersistableService<SqlServerConfig>, FilePersistableServiceBaseFullCache<SqlServerConfig>>();
        services.AddTransient<IPersistableService<Repository>, FilePersistableServiceBaseFullCache<Repository>>();
        services.AddTransient<IPersistableService<Schema>, FilePersistableServiceBaseFullCache<Schema>>();
        services.AddTransient<IPersistableService<Site>, SiteManager>();
        services.AddTransient<ISiteManager, SiteManager>();
        services.AddTransient<IPersistableService<HtmlBlock>, FilePersistableServiceBase<HtmlBlock>>();
        services.AddTransient<IPersistableService<Label>, Elvavex.Persistency.LabelsPersistableService>();
    }

    public virtual string GetPath(object service)
    {
        switch (service)
        {
            case FilePersistableServiceBase<SystemConfig> filePersistentServ: return "Config/{0}.json";
            case FilePersistableServiceBase<SqlServerConfig> filePersistentServ: return "Config/{0}.json";
            case FilePersistableServiceBase<Repository> filePersistentServ: return "Contents/{0}/repository.json";
            case FilePersistableServiceBase<Schema> filePersistentServ: return "Contents/{0}/Schemas/{1}.json";
            case FilePersistableServiceBase<Site> filePersistentServ: return "{0}/site.json";
            case FilePersistableServiceBase<HtmlBlock> filePersistentServ: return "{0}/HtmlBlocks/{1}.json";
            case Elvavex.Persistency.LabelsPersistableService labelsService: return "{0}/Labels/{1}.json";
            
        }
        // The fallback checks the service's own type, so the generic branch matches only when that
        // type's definition is exactly FilePersistableServiceBase<>. IModuleConfig is tested
        // first, so a type implementing both interfaces gets the Modules path.
        Type type = service.GetType();
        var attribute = type.GetAttribute<ConfigPathAttribute>();
        if (attribute != null) return attribute.PathPattern;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(FilePersistableServiceBase<>))
        {
            type = type.GetGenericArguments().First();
            if (type.IsAssignableTo(typeof(IModuleConfig))) return "{0}/Modules/{1}.json";
            if (type.IsAssignableTo(typeof(ISystemConfig))) return "Config/{0}.json";
        }
        
        throw new Exception("Path of service '" + service.GetType().FullName + "' is not known.");
        
    }

    public virtual string GetDataFile(object service, string virtualPath)
    {
        // Only the default branch exists, so this base version throws for every service.
        switch (service)
        {
            default: throw new Exception("DataFile of service '" + service.GetType().FullName + "' is not known.");
        }
    }

    public virtual IEnumerable<string> GetFilesForDelete(object service, object persistable)
    {
        // The base version yields no files.
        yield break;
    }
}
