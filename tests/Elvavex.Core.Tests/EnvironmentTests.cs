/*
 * Checks service lookup through Environment, the choice of context by repository name, and how the
 * application and testing environments map virtual, data and Cms_Data paths to the Host's folders.
 * Keyed lookup chooses among registrations by their CompareKey result and Priority, and a keyed
 * lookup with nothing registered throws. Path mapping is expected to refuse dot segments,
 * including percent-encoded ones, and to throw NotImplementedException for roots it does not know.
 */
using Elvavex.Contents;
using Elvavex.Environments;
using Elvavex.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Elvavex.Config;

namespace Elvavex.Core.Tests;

public class EnvironmentTests
{
    /// <summary>
    /// A context fixed to the shop repository, registered so that Create returns it.
    /// </summary>
    class ShopContext : RepositoryDbContext
    {
        public ShopContext() : base("shop") { }
    }

    class ShopBuilder : IRepositoryBuilder
    {
        public int Priority { get; init; }
        public string Key { get; init; }
        /// <summary>
        /// Compares Key with the requested key by ordinal; 0 marks a builder for that key.
        /// </summary>
        public int CompareKey(string compareTo) => string.Compare(Key, compareTo, StringComparison.Ordinal);
        public void OnConfiguring(RepositoryDbContext context, DbContextOptionsBuilder optionsBuilder, SqlServerConfig config, Action configureSqlServer) { }
    }

    [Fact]
    public void Services_resolve_through_the_environment_and_by_key()
    {
        using var host = new Host(s =>
        {
            // Two shop builders with priorities 1 and 5 and an other one with 9. Lookup by shop
            // returns Priority 5, so the non-matching 9 is passed over and the higher priority
            // wins among the matches.
            s.AddSingleton<IRepositoryBuilder>(new ShopBuilder { Key = "shop", Priority = 1 });
            s.AddSingleton<IRepositoryBuilder>(new ShopBuilder { Key = "shop", Priority = 5 });
            s.AddSingleton<IRepositoryBuilder>(new ShopBuilder { Key = "other", Priority = 9 });
        });
        Assert.NotNull(Environment.GetService<FileService>());
        Assert.NotNull(Environment.GetService<FileService>(null, true));

        var builder = Assert.IsType<ShopBuilder>(Environment.GetService<IRepositoryBuilder>("shop"));
        Assert.Equal(5, builder.Priority);
        // With no payment service registered, a keyed lookup throws a plain Exception whose
        // message starts as checked.
        var error = Assert.Throws<Exception>(() => Environment.GetService<Elvavex.Payments.IPaymentService>("shop"));
        Assert.StartsWith("Cannot find reistered factory", error.Message);
    }

    [Fact]
    public void Create_returns_the_context_registered_for_the_repository()
    {
        using var host = new Host(s => s.AddTransient<RepositoryDbContext, ShopContext>());
        using var context = RepositoryDbContext.Create("shop");
        Assert.IsType<ShopContext>(context);
        // A name of only whitespace is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => RepositoryDbContext.Create(" "));
    }

    [Fact]
    public void Application_environment_maps_files_temp_and_data_paths()
    {
        using var host = new Host();
        var env = (ApplicationEnvironment)Environment.Current;
        Assert.Equal(EnvironmentType.Production, env.EnvironmentType);
        Assert.Equal(Path.Combine(host.Root, "Cms_Data"), env.CmsDataPhysicalPath);
        // /files and /temp map under BinDirectory; another first segment, such as /filesX, throws
        // NotImplementedException.
        Assert.Equal(Path.Combine(host.BinDirectory, "files", "a", "b.txt"), env.MapVirtualPath("/files/a/b.txt"));
        Assert.Equal(Path.Combine(host.BinDirectory, "temp", "x"), env.MapVirtualPath("/temp/x"));
        Assert.Throws<NotImplementedException>(() => env.MapVirtualPath("/filesX/a"));
        // Dot segments that climb out of the root throw.
        Assert.ThrowsAny<Exception>(() => env.MapVirtualPath("/files/../../x"));

        // The forward-slash tail is kept under Root, because Path.Combine joins it as given.
        Assert.Equal(Path.Combine(host.Root, "Cms_Data/x.json"), env.MapDataPath("/Cms_Data/x.json"));
        Assert.ThrowsAny<Exception>(() => env.MapDataPath("../x"));
        // Once- and twice-percent-encoded dots are expected to be refused as well.
        Assert.ThrowsAny<Exception>(() => env.MapDataPath("%2e%2e/x"));
        Assert.ThrowsAny<Exception>(() => env.MapDataPath("%252e%252e%252fx"));

        // ~/cms_data matches the Cms_Data folder despite the different case; a path outside
        // Cms_Data throws.
        Assert.Equal(Path.Combine(host.Root, "Cms_Data", "Sites", "a"), env.MapCmsDataPath("~/cms_data/Sites/a"));
        Assert.ThrowsAny<Exception>(() => env.MapCmsDataPath("/Cms_Data/%2e%2e/x"));
        Assert.ThrowsAny<Exception>(() => env.MapCmsDataPath("/Sites/a"));
    }

    [Fact]
    public void Testing_environment_maps_its_extra_roots_and_cms_data()
    {
        using var host = new Host(testing: true);
        var env = (TestingEnvironment)Environment.Current;
        Assert.Equal(EnvironmentType.Testing, env.EnvironmentType);
        Assert.True(env.AllowDebug);
        // The testing environment adds /tmp under BinDirectory and /Cms_Data under Root to the
        // roots it maps.
        Assert.Equal(Path.Combine(host.BinDirectory, "tmp", "x"), env.MapVirtualPath("/tmp/x"));
        Assert.Equal(Path.Combine(host.Root, "Cms_Data", "Sites", "a"), env.MapVirtualPath("/Cms_Data/Sites/a"));
        Assert.ThrowsAny<Exception>(() => env.MapVirtualPath("/Cms_Data/../x"));
        Assert.ThrowsAny<Exception>(() => env.MapVirtualPath("/logs/../../x"));
        // Roots it does not know still throw NotImplementedException.
        Assert.Throws<NotImplementedException>(() => env.MapVirtualPath("/other/x"));
    }
}
