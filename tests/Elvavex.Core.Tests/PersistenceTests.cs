/*
 * Tests that configs, schemas, repositories, sites and HTML blocks are saved as JSON files under
 * Root/Cms_Data and read back. It also covers listing, existence checks, removal, creating a
 * missing item, files for a named environment, and caching. Each test makes a Host for a new root.
 * Where a test must prove that data comes from disk, it calls Host.ClearStaticCaches after saving.
 * Where it must prove that data comes from a cache, it deletes the file and reads again.
 */
using Elvavex.Config;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Persistency;
using Elvavex.Sites;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Core.Tests;

public class PersistenceTests
{
    /// <summary>
    /// A system config of its own, which the cache test registers with FilePersistableServiceBase
    /// so that the service caches its items.
    /// </summary>
    public class MailConfig : ConfigBase, ISystemConfig
    {
        public string Host { get; set; }
    }

    /// <summary>
    /// Gives the full path of a file below this host's Cms_Data folder.
    /// </summary>
    static string data(Host host, string path) => Path.Combine(host.Root, "Cms_Data", path);

    [Fact]
    public void Items_round_trip_through_their_files()
    {
        using var host = new Host();
        var repository = new Repository("base").AsActualOrCreate();
        new Schema(repository, "Article", new[] { new Column { Name = "Title", Length = 100 } }) { Version = 1.2m }.Save();
        new SqlServerConfig { ConnectionString = "Server=db" }.Save();
        new SystemConfig().Save();
        var site = new Site(null, "main");
        site.Save();
        new HtmlBlock(site, "footer") { Body = "(c)" }.Save();

        Assert.True(File.Exists(data(host, "Contents/base/repository.json")));
        Assert.True(File.Exists(data(host, "Contents/base/Schemas/Article.json")));
        Assert.True(File.Exists(data(host, "Config/SqlServerConfig.json")));
        Assert.True(File.Exists(data(host, "Config/SystemConfig.json")));
        Assert.True(File.Exists(data(host, "Sites/main/HtmlBlocks/footer.json")));

        // The caches are emptied so that every following AsActual reads the files written above.
        Host.ClearStaticCaches();
        var schema = new Schema(new Repository("base"), "Article").AsActual();
        Assert.Equal(("base", 1.2m, "Title", 100), (schema.RepositoryName, schema.Version, schema.Columns.Single().Name, schema.Columns.Single().Length));
        Assert.False(schema.IsDummy);
        Assert.NotEqual(default, schema.UtcCreationDate);
        Assert.Equal("Server=db", new SqlServerConfig().AsActual().GetConnectionString("base"));
        Assert.NotNull(new SystemConfig().AsActual(true));
        Assert.Equal("(c)", new HtmlBlock(new Site("main"), "footer").AsActual().Body);
        Assert.Equal("base", new Repository("base").AsActual().Name);
    }

    [Fact]
    public void All_exists_remove_and_delete()
    {
        using var host = new Host();
        var repository = new Repository("base").AsActualOrCreate();
        new Schema(repository, "Article").Save();
        var page = new Schema(repository, "Page");
        page.Save();
        var service = PersistableHelper.GetService<Schema>();

        // A schema named "*" lists every schema in the repository.
        Assert.Equal(new[] { "Article", "Page" }, service.All(new Schema(repository, "*")).Select(it => it.Name).OrderBy(it => it));
        Assert.True(service.Exists(new Schema(repository, "Page")));
        // Remove deletes the item's file too.
        service.Remove(page);
        Assert.False(service.Exists(new Schema(repository, "Page")));
        Assert.False(File.Exists(data(host, "Contents/base/Schemas/Page.json")));
        new Schema(repository, "Article").AsActual().Delete();
        Assert.Null(new Schema(repository, "Article").AsActual());
        // AsActual returns null for a missing item, while AsActual(true) throws. Adding an item
        // with IsDummy set to false throws a plain Exception.
        Assert.ThrowsAny<Exception>(() => new Schema(repository, "Article").AsActual(true));
        Assert.Throws<Exception>(() => service.Add(new Schema(repository, "X") { IsDummy = false }));
    }

    [Fact]
    public void Same_schema_name_in_two_repositories_stays_apart()
    {
        using var host = new Host();
        new Schema(new Repository("a"), "Article", new[] { new Column { Name = "A" } }).Save();
        new Schema(new Repository("b"), "Article", new[] { new Column { Name = "B" } }).Save();
        Assert.Equal("A", new Schema(new Repository("a"), "Article").AsActual().Columns.Single().Name);
        Assert.Equal("B", new Schema(new Repository("b"), "Article").AsActual().Columns.Single().Name);
    }

    [Fact]
    public void As_actual_or_create_initializes_and_saves_a_missing_item()
    {
        using var host = new Host();
        var created = new SqlServerConfig().AsActualOrCreate(it => it.ConnectionString = "Server=new");
        Assert.Equal("Server=new", created.ConnectionString);
        Assert.False(created.IsDummy);
        // The initializer runs only when the item is missing. The second call finds the saved
        // config and keeps "Server=new".
        Assert.Equal("Server=new", new SqlServerConfig().AsActualOrCreate(it => it.ConnectionString = "other").ConnectionString);
    }

    [Fact]
    public void An_environment_file_wins_over_the_plain_one()
    {
        using var host = new Host();
        new SqlServerConfig { ConnectionString = "plain" }.Save();
        // With both files on disk, the file with ".Production" in its name is read, and
        // GetFilePath points to it.
        File.WriteAllText(data(host, "Config/SqlServerConfig.Production.json"), "{\"ConnectionString\":\"production\"}");
        Host.ClearStaticCaches();
        Assert.Equal("production", new SqlServerConfig().AsActual().ConnectionString);
        Assert.EndsWith("SqlServerConfig.Production.json", new SqlServerConfig().GetFilePath());
    }

    [Fact]
    public void Full_cache_and_memory_cache_serve_repeat_reads()
    {
        using var host = new Host(s => s.AddTransient<IPersistableService<MailConfig>, FilePersistableServiceBase<MailConfig>>());
        new SqlServerConfig { ConnectionString = "cached" }.Save();
        // After its file is deleted, SqlServerConfig is still served from the full cache, and
        // Exists still returns true.
        File.Delete(data(host, "Config/SqlServerConfig.json"));
        Assert.Equal("cached", new SqlServerConfig().AsActual().ConnectionString);
        Assert.True(PersistableHelper.GetService<SqlServerConfig>().Exists(new SqlServerConfig()));

        new MailConfig { UUID = "mail", Host = "smtp" }.Save();
        var first = new MailConfig { UUID = "mail" }.AsActual();
        // MailConfig's file is named after its UUID. After the file is deleted, the same instance
        // comes back from the service's cache.
        File.Delete(data(host, "Config/mail.json"));
        Assert.Same(first, new MailConfig { UUID = "mail" }.AsActual());

        ((FilePersistableServiceBase<MailConfig>)PersistableHelper.GetService<MailConfig>()).ClearCache();
        // Once ClearCache has run, the read goes to disk and finds no file, so it returns null.
        Assert.Null(new MailConfig { UUID = "mail" }.AsActual());
    }
}
