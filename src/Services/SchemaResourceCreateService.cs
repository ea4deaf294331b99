/*
 * Supplies schema definitions from JSON resources embedded in assemblies. The options list pairs
 * of assembly and path prefix. CreateSchema tries them in descending Order, reads the first
 * resource named after the requested schema, deserializes it and assigns it to the requested
 * repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elvavex.Config;
using Elvavex.Contents;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Elvavex.Services;

public class SchemaAssemblyResource
{
    public System.Reflection.Assembly Assembly { get; set; }
    public string ResourcePath { get; set; }
    /// <summary>
    /// The default rank is 1; entries with a higher Order are searched first.
    /// </summary>
    public int Order { get; set; } = 1;
}

public class SchemaResourceOptions
{
    public List<SchemaAssemblyResource> Resources { get; }

    public SchemaResourceOptions()
    {
        this.Resources = new List<SchemaAssemblyResource>();
    }

    public void Add(System.Reflection.Assembly assembly, string path, int order = 1)
    {
        this.Resources.Add( new SchemaAssemblyResource
        {
                Assembly = assembly, Order = order, ResourcePath = path
        });
    }
}

public class SchemaResourceCreateService : ISchemaCreateService
{
    private ConfigSerializer serializer;
    private SchemaResourceOptions options;

    public SchemaResourceCreateService( IOptions<SchemaResourceOptions> opts, ConfigSerializer serializer )
    {
        this.serializer = serializer;
        this.options = opts.Value;
    }

    /// <summary>
    /// This is the service's rank among the schema create services, which RepositoryService asks in
    /// descending Order.
    /// </summary>
    public int Order => 1;

    public Schema CreateSchema(Schema dummy)
    {
        foreach ( var res in options.Resources.OrderByDescending( it => it.Order ) )
        {
            // Example: prefix "App.Schemas." and schema "Article" look for
            // "App.Schemas.Article.json". Manifest resource names are matched case-sensitively.
            var resource = res.ResourcePath + dummy.Name + ".json";
            using var stream = res.Assembly.GetManifestResourceStream(resource);
            if(stream == null)
                continue;
            using var reader = new StreamReader(stream);
            var definitionJson = reader.ReadToEnd();
            var def = serializer.Deserialize<Schema>(definitionJson, (ex) => $"Error deserialize schema '{dummy?.Name}' from resource '{resource}': {ex.Message}");
            // Overwriting RepositoryName lets one embedded definition serve any repository that
            // asks for it.
            def.RepositoryName = dummy.RepositoryName;
            return def;
        }
        return null;
    }

    public void CheckSchemaVersion(Schema schema)
    {
        throw new System.NotImplementedException();
    }
}
