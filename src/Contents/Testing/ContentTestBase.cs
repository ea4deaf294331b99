/*
 * Base for content tests. coreInit builds a service provider with a TestingEnvironment, sets that
 * environment as the global one and routes its service resolution back into the provider. Helpers
 * then find or create a repository schema or a content record. GenerateModels writes schema
 * classes, and optionally a context class, to source files.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Elvavex.Services;
using Microsoft.Extensions.DependencyInjection;
using Elvavex.Environments;
using Elvavex.Config;
using Elvavex.Helpers;
using Elvavex.Sites;
using Elvavex.Contents.CodeGenerator;
using Elvavex.Persistency;
using Microsoft.Extensions.Logging.Abstractions;
using System.Linq.Expressions;

namespace Elvavex.Contents.Testing;

public abstract class ContentTestBase
{

    public ServiceProvider ServiceProvider { get; private set; }

    public RepositoryService RepositoryService { get; private set; }

    protected bool systemInitialized = false;

    public abstract void Init();

    protected virtual void registerServices(IServiceCollection services, TestingEnvironment env)
    {
        services.AddTransient<ILoggerFactory, NullLoggerFactory>();
    }

    protected void coreInit(string path)
    {
        // Runs once per instance, and later calls keep the provider built the first time.
        if (systemInitialized) return;

        var services = new ServiceCollection();
        var en = string.IsNullOrEmpty(path) ? new TestingEnvironment() : new TestingEnvironment(path);
        // The lambda reads ServiceProvider only when called, so it sees the provider built below.
        // When the flag is true, it resolves from a new scope instead of the root provider.
        en.OnResolveService = (e, t, o, s) =>
        {
            var env = (TestingEnvironment)e;

            IServiceProvider provider = s ? ServiceProvider.CreateScope().ServiceProvider : ServiceProvider;

            return env.GetService(provider,t, o);
        };
        Elvavex.Environment.Current = en;
        services.AddSingleton<IEnvironment>(en);

        services.AddElvavexCore(contentOptions =>
        {
        });
        // Called after AddElvavexCore so that overrides register after the core services. For a
        // single resolve, the last registration of a type wins.
        registerServices(services, en);
        ServiceProvider = services.BuildServiceProvider();
        RepositoryService = ServiceProvider.GetRequiredService<RepositoryService>();

        systemInitialized = true;
    }

    /// <summary>
    /// Finds the first record matching filter, or any record when filter is null, and saves
    /// newContent only when none exists. A second context reads the match back, so newContent must
    /// itself satisfy filter or the method throws.
    /// </summary>
    protected static T TestOrCreateContent<T>(string repositoryName, Expression<Func<T, bool>> filter, T newContent) where T : ContentBase
    {
        T data;
        using (var c = RepositoryDbContext.Create(repositoryName))
        {
            var query = c.Set<T>().AsQueryable();
            if (filter != null) query = query.Where(filter);
            data = query.FirstOrDefault();
            if (data == null)
            {
                c.Save(newContent, true);
                c.SaveChanges();
            }
        }
        // The saved record is read back from its own repository.
        using (var c = RepositoryDbContext.Create(repositoryName))
        {
            var query = c.Set<T>().AsQueryable();
            if (filter != null) query = query.Where(filter);
            data = query.FirstOrDefault();
            if (data == null)
                throw new Exception("Content is null or cannot be created");
        }

        return data;
    }

    // schema contains name and columns, and it belongs to the repository named repositoryName
    protected Schema TestOrCreateRepositorySchema(string repositoryName,string schemaName, params Column[] columns)
    {
        var repository = new Repository(repositoryName).AsActualOrCreate();
        if (repository == null)
            throw new Exception("Repository is null or cannot be created");

        var schema = new Schema(repository, schemaName);
        // Columns are set only on a newly created schema, and an existing one keeps its stored
        // columns.
        if(schema.AsActual() == null)
        {
            schema.Columns = new List<Column>(columns);
            schema.Save();
        }
        schema = schema.AsActual();
        if (schema == null)
            throw new Exception("Schema is null or cannot be created");

        return schema;
    }

    public void GenerateModels(string repositoryName, string nameSpace, string outDir, params string[] includeOnlySchemas)
    {
        // This short overload writes files with the .generated suffix and no context class.
        GenerateModels(repositoryName, nameSpace, outDir, ".generated",false,includeOnlySchemas);
    }

    public void GenerateModels(string repositoryName, string nameSpace, string outDir,string suffix = ".generated", bool generateContext = false, params string[] includeOnlySchemas)
    {
        var generator = new RepositoryCodeGenerator();
        var repository = new Repository(repositoryName).AsActual();
        var schemaServ = ServiceProvider.GetRequiredService<IPersistableService<Schema>>();
        var dir = outDir ?? ".";
        DirectoryInfo dirInfo = new DirectoryInfo(dir);
        if (!dirInfo.Exists)
            dirInfo.Create();

        var schemas = schemaServ.All(new Schema(repository, "*"));
        foreach (var schema in schemas)
        {
            // A null or empty include list keeps every schema. Otherwise only the listed names are
            // written, each to name plus suffix plus .cs, for example Article.generated.cs.
            if (includeOnlySchemas != null && includeOnlySchemas.Any() && !includeOnlySchemas.Any(it=>it == schema.Name)) continue;

            var code = generator.GenerateCode(schema, null, nameSpace);
            var fullPath = Path.Combine(dirInfo.FullName, schema.Name + suffix + ".cs");
            File.WriteAllText(fullPath, code);
        }
        // The context class lists all returned schemas and ignores includeOnlySchemas.
        if (generateContext)
        {
            var code = generator.GenerateContextCode(nameSpace,repository.Name, schemas.ToArray());
            var fullPath = Path.Combine(dirInfo.FullName, repository.Name + "Context.cs");
            File.WriteAllText(fullPath, code);
        }
    }
}
