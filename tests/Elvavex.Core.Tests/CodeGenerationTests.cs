using Elvavex.Contents;
using Elvavex.Contents.CodeGenerator;
using Elvavex.Contents.Testing;
using Elvavex.Environments;
using Elvavex.Helpers;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;

namespace Elvavex.Core.Tests;

public class CodeGenerationTests
{
    /// <summary>
    /// Host.Repository adds a nullable int Pages column and a non-null DateTime Issued column. The
    /// stored schemas are then read back through the schema persistable service, with "*" as the
    /// schema name. The generator calls take this array as their input.
    /// </summary>
    static Schema[] schemas(string repository)
    {
        Host.Repository(repository, new Column { Name = "Pages", DataType = DataType.Int, AllowNull = true }, new Column { Name = "Issued", DataType = DataType.DateTime });
        return PersistableHelper.GetService<Schema>().All(new Schema(new Repository(repository), "*")).ToArray();
    }

    [Fact]
    public void Generated_code_declares_the_schema_columns()
    {
        using var host = new Host();
        var generator = new RepositoryCodeGenerator();
        schemas("gen");
        // The expected output maps Pages to int? because of AllowNull, keeps Issued as DateTime,
        // and also declares Title, which is not among the columns passed in.
        var code = generator.GenerateCode("Models", "gen", "Article");
        Assert.Contains("public partial class Article : Elvavex.Contents.ContentBase", code);
        Assert.Contains("public override int Priority => 2;", code);
        Assert.Contains("public virtual String Title { get; set; }", code);
        Assert.Contains("public virtual int? Pages { get; set; }", code);
        Assert.Contains("public virtual DateTime Issued { get; set; }", code);
        // When an Article instance is passed as the content to generate from, the class must not
        // declare Number, a property Article already has.
        Assert.DoesNotContain("Number { get; set; }", generator.GenerateCode(new Schema(new Repository("gen"), "Article").AsActual(), new Article(), "Models"));
        Assert.Contains("public DbSet<Article> Article { get; set; }", generator.GenerateContextCode("Models", "gen", schemas("gen")));
    }

    [Fact]
    public void A_generated_assembly_registers_its_context_and_content_and_Create_uses_them()
    {
        using var host = new Host();
        var services = new ServiceCollection().AddElvavexCore().AddSqlServerStandIn().AddTransient<ContentBase, Article>();
        // GenerateAssembly adds its registrations to services, so the provider is built only after
        // this call. A provider built earlier would not see GeneratedContext or the generated
        // Article.
        var assembly = new RepositoryCodeGenerator().GenerateAssembly("gen", s => new Article(), services, schemas("gen"));
        var generated = assembly.GetType("Elvavex.Generated.Contents.Repository_gen.Article");
        using var provider = services.BuildServiceProvider();
        // Pointing Environment.Current at this provider lets RepositoryDbContext.Create resolve
        // the generated context, which is checked by its type name below.
        Environment.Current = new ApplicationEnvironment(host.BinDirectory, () => provider);

        using (var ctx = RepositoryDbContext.Create("gen"))
        {
            Assert.Equal("GeneratedContext", ctx.GetType().Name);
            var article = ctx.CreateContent<Article>();
            Assert.IsType(generated, article);
            article.Title = "Generated";
            // Pages exists only on the generated type, so it is set and read through reflection.
            generated.GetProperty("Pages").SetValue(article, 12);
            ctx.Save(article);
        }
        // A second context reads from the database, so the assertion checks what was stored and
        // not an instance still tracked by the first context.
        using (var ctx = RepositoryDbContext.Create("gen"))
        {
            var stored = ctx.Set<Article>().Single();
            Assert.Equal(("Generated", 12), (stored.Title, (int?)generated.GetProperty("Pages").GetValue(stored)));
        }
    }

    [Fact]
    public void The_cached_assembly_is_reused_while_no_schema_file_is_newer()
    {
        using var host = new Host();
        // A name unique to each run keeps a dll left by another run from being taken as the cached
        // assembly.
        var repository = "cache" + Guid.NewGuid().ToString("N");
        var dll = Path.Combine(Path.GetDirectoryName(typeof(RepositoryCodeGenerator).Assembly.Location), "_DbContext_" + repository + ".dll");
        // The flag is static, so it is reset in finally; otherwise it would stay on for every
        // later test in the process.
        RepositoryCodeGenerator.UseFileAssembly = true;
        try
        {
            var generator = new RepositoryCodeGenerator();
            var stored = schemas(repository);
            var schemaFile = stored.Single().GetFilePath();
            // Dating the schema file a minute back makes the dll written by the next call newer
            // than the schema.
            File.SetLastWriteTime(schemaFile, DateTime.Now.AddMinutes(-1));
            generator.GenerateAssembly(repository, s => null, null, stored);
            var written = File.GetLastWriteTimeUtc(dll);

            // The cached dll is loaded without compiling again and its types are registered.
            var services = new ServiceCollection();
            var cached = generator.GenerateAssembly(repository, s => null, services, stored);
            Assert.False(cached.IsCollectible);
            Assert.Equal(written, File.GetLastWriteTimeUtc(dll));
            Assert.Equal(cached.GetTypes().Single(it => it.Name == "GeneratedContext"), services.Single(it => it.ServiceType == typeof(RepositoryDbContext)).ImplementationType);

            // Now the schema file is newer than the dll; the test only requires that the returned
            // assembly is still not collectible.
            File.SetLastWriteTime(schemaFile, DateTime.Now.AddMinutes(1));
            Assert.False(generator.GenerateAssembly(repository, s => null, null, stored).IsCollectible);
        }
        finally
        {
            RepositoryCodeGenerator.UseFileAssembly = false;
            // Deleted in finally so the dll beside the library's own assembly is removed even when
            // an assertion fails.
            File.Delete(dll);
        }
    }
}

/// <summary>
/// A caller's test class on ContentTestBase.
/// </summary>
public class ContentTestBaseTests : ContentTestBase, IDisposable
{
    /// <summary>
    /// A temporary root unique to each test instance, holding the Cms_Data folder that Init creates
    /// and the Models output.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "elvavex-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Clears the static caches left by earlier hosts, creates Cms_Data under the root, then runs
    /// coreInit with that root.
    /// </summary>
    public override void Init()
    {
        Host.ClearStaticCaches();
        Directory.CreateDirectory(Path.Combine(root, "Cms_Data"));
        coreInit(root);
    }

    protected override void registerServices(IServiceCollection services, TestingEnvironment env)
    {
        base.registerServices(services, env);
        services.AddSqlServerStandIn();
        services.AddTransient<ContentBase, Article>();
    }

    [Fact]
    public void The_test_base_sets_up_and_creates_a_repository_schema_and_content()
    {
        Init();
        Assert.IsType<TestingEnvironment>(Environment.Current);
        Assert.NotNull(RepositoryService);
        var schema = TestOrCreateRepositorySchema("shop", "Article", new Column { Name = "Title", DataType = DataType.String, Length = 100 });
        Assert.Equal(("shop", "Title"), (schema.RepositoryName, schema.Columns.Single().Name));

        var content = TestOrCreateContent<Article>("shop", it => it.Title == "Test", new Article { Title = "Test" });
        Assert.Equal("Test", content.Title);
        // A second call with the same predicate returns the stored item, as the equal UUID shows,
        // instead of saving a new one.
        Assert.Equal(content.UUID, TestOrCreateContent<Article>("shop", it => it.Title == "Test", new Article { Title = "Test" }).UUID);

        var models = Path.Combine(root, "Models");
        // The ".generated" suffix goes into the content file name; the context file is named from
        // the repository.
        GenerateModels("shop", "Models", models, ".generated", true);
        Assert.Contains("public virtual String Title", File.ReadAllText(Path.Combine(models, "Article.generated.cs")));
        Assert.Contains("DbSet<Article>", File.ReadAllText(Path.Combine(models, "shopContext.cs")));
    }

    public void Dispose()
    {
        // ServiceProvider is null when Init never ran, hence the null check; the root is then
        // deleted with everything in it.
        ServiceProvider?.Dispose();
        Directory.Delete(root, true);
    }
}
