/*
 * Gives each test its own service provider, data folder and Environment.Current, in a temporary
 * folder that is deleted on dispose. The constructor first empties the library's static caches,
 * then creates Root, Root/Cms_Data and Root/bin, registers the core services, the SQL Server
 * package and any extra registrations from the caller, and sets Environment.Current to an
 * environment rooted at BinDirectory. Host.Repository saves a repository with an Article schema,
 * and the Article class below matches that schema.
 */
using System.Reflection;
using Elvavex.Contents;
using Elvavex.Contents.CodeGenerator;
using Elvavex.Environments;
using Elvavex.Helpers;
using Elvavex.Persistency;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvavex.Core.Tests;

/// <summary>
/// A caller's setup over a new temporary folder holding Cms_Data: AddElvavexCore, the SQL Server
/// stand-in, and Environment.Current. The library's static caches are emptied first, since every
/// host has a database and files of its own.
/// </summary>
public sealed class Host : IDisposable
{
    public string Root { get; }
    public string BinDirectory { get; }
    public ServiceProvider Provider { get; }

    public Host(Action<IServiceCollection> register = null, bool testing = false, Action<ContentServiceOptions> contentOptions = null)
    {
        // The caches are emptied before the new root exists, so that nothing cached by an earlier
        // host is read against this host's folders.
        ClearStaticCaches();
        Root = Path.Combine(Path.GetTempPath(), "elvavex-" + Guid.NewGuid().ToString("N"));
        BinDirectory = Path.Combine(Root, "bin");
        Directory.CreateDirectory(Path.Combine(Root, "Cms_Data"));
        Directory.CreateDirectory(BinDirectory);

        var services = new ServiceCollection();
        services.AddElvavexCore(contentOptions);
        services.AddSqlServerStandIn();
        // The caller's registrations come after the defaults, so they can replace them.
        register?.Invoke(services);
        Provider = services.BuildServiceProvider();
        if (testing)
        {
            var environment = new TestingEnvironment(BinDirectory);
            // In testing mode, each service request is forwarded to this host's Provider.
            environment.OnResolveService = (e, t, k, s) => ((TestingEnvironment)e).GetService(Provider, t, k);
            Environment.Current = environment;
        }
        else
            Environment.Current = new ApplicationEnvironment(BinDirectory, () => Provider);
    }

    public static void ClearStaticCaches()
    {
        // Each field is looked up by its private name. If a field is renamed, GetField returns
        // null and the call fails.
        foreach (var (type, name) in new[] { (typeof(PersistableCache), "FullCache"), (typeof(RepositoryDbContext), "initializedSchemas"), (typeof(RepositoryDbContext), "contexts") })
            ((System.Collections.IDictionary)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        RepositoryCodeGenerator.UseFileAssembly = false;
    }

    /// <summary>
    /// Stores repository "name" with an Article schema (Title, Number, Attachment) as JSON.
    /// </summary>
    public static Repository Repository(string name, params Column[] extraColumns)
    {
        var repository = new Repository(name).AsActualOrCreate();
        new Schema(repository, nameof(Article), new[]
        {
            new Column { Name = "Title", DataType = DataType.String, Length = 200, AllowNull = true },
            new Column { Name = "Number", DataType = DataType.String, Length = 20, AllowNull = true },
            new Column { Name = "Attachment", DataType = DataType.String, AllowNull = true },
        }.Concat(extraColumns)).Save();
        return repository;
    }

    public void Dispose()
    {
        Provider.Dispose();
        // An IOException while deleting is ignored, so that a file still held open does not fail
        // the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// The attributes name the Article schema saved by Host.Repository and generate UserKey from Title.
/// The protected constructor lets derived types use another schema name.
/// </summary>
[Schema("Article")]
[UserKey(nameof(Title))]
public class Article : ContentBase
{
    public Article() : base(nameof(Article)) { }
    protected Article(string schemaName) : base(schemaName) { }
    public string Title { get; set; }
    public string Number { get; set; }
    public string Attachment { get; set; }
}
