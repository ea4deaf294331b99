/*
 * Builds a configure hook bound to a RepositoryService that is resolved once at creation;
 * GetRequiredService throws if none is registered. Each later OnConfigure call passes that
 * instance along with its string argument.
 */
using System;
using Elvavex.Contents;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Services;

public class SchemaConfigureService : ISchemaConfigureService
{
    public static ISchemaConfigureService Create(IServiceProvider serviceProvider, Action<RepositoryService, string> onConfigure)
    {
        var rs = serviceProvider.GetRequiredService<RepositoryService>();
        return new SchemaConfigureService() { OnConfigure = (r) => onConfigure(rs, r) }; 
    }

    public Action<string> OnConfigure { get; set; }
}
