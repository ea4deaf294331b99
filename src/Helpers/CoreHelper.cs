/*
 * Registers the core services into a dependency-injection container, with optional configuration
 * of ContentServiceOptions, and exposes a pattern that matches a leading CMS_Data path prefix.
 */
using Elvavex.Common;
using Elvavex.Config;
using Elvavex.Contents;
using Elvavex.Persistency;
using Elvavex.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Text.RegularExpressions;

namespace Elvavex.Helpers;

public static class CoreHelper
{
    public static IServiceCollection AddElvavexCore(this IServiceCollection services, Action<ContentServiceOptions> configureContentService = null)
    {
        services.AddSingleton(new RepositoryContextPersistableOptions() { RepositoryName = "base" });
        services.AddMemoryCache();
        // This is registered after AddMemoryCache, so resolving a single IMemoryCache yields this
        // wrapper, because the last registration wins.
        services.AddSingleton<Microsoft.Extensions.Caching.Memory.IMemoryCache, Elvavex.Services.MemoryCacheWrapper>();
        services.AddTransient<Elvavex.Config.ConfigSerializer>();
        services.AddTransient<Elvavex.Config.ConfigPaths>();
        Elvavex.Config.ConfigPaths.RegisterServices(services);
        services.AddTransient<Elvavex.Contents.UUIDGenerator>();
        services.AddTransient<Elvavex.Contents.UserKeyGenerator>();
        services.AddTransient<Elvavex.Common.KeyDependencyFactory<Elvavex.Contents.RepositoryDbContext, string>>();
        // One instance is registered under both the interface and the concrete type, so both
        // resolve to the same object.
        Elvavex.Contents.SqlServerDatabaseHelper databaseHelper = new Elvavex.Contents.SqlServerDatabaseHelper();
        services.AddSingleton<Elvavex.Contents.IDatabaseHelper>(databaseHelper);
        services.AddSingleton<Elvavex.Contents.SqlServerDatabaseHelper>(databaseHelper);
        services.AddTransient<Elvavex.Common.KeyDependencyFactory<Elvavex.Contents.ContentBase, string>>();
        services.AddTransient<Elvavex.Common.KeyDependencyFactory<Elvavex.Contents.IRepositoryBuilder, string>>();
        services.AddTransient<Elvavex.Services.ContentEventService>();
        services.AddTransient<Elvavex.Services.FileService>();
        services.AddTransient<IFileContentService, Elvavex.Persistency.FileContentService>();
        // ContentServiceOptions is resolved from the options system, so it carries the configure
        // callback.
        services.AddSingleton(sp => sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Elvavex.Contents.ContentServiceOptions>>().Value);
        if (configureContentService != null)
            services.Configure(configureContentService);
        services.AddSingleton<Elvavex.Services.SchemaResourceOptions>();
        services.AddTransient<Elvavex.Services.ISchemaCreateService, Elvavex.Services.SchemaResourceCreateService> ();
        services.AddTransient<Elvavex.Services.RepositoryService>();

     
        return services;
    }

    
    /// <summary>
    /// Matches leading whitespace, '~', slashes and backslashes, then "CMS_Data" in any case, then
    /// the slashes after it. In "~/CMS_Data/img/a.png" it matches "~/CMS_Data/".
    /// </summary>
    public static Regex TrimPathStart = new Regex(@"^[\s~/\\]*CMS_Data[/\\]*", RegexOptions.IgnoreCase);
}
