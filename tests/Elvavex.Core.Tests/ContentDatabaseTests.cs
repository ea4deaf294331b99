using System.Linq.Expressions;
using Elvavex.Contents;
using Elvavex.Contents.Events;
using Elvavex.Helpers;
using Elvavex.Persistency;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Core.Tests;

public class ContentDatabaseTests
{
    /// <summary>
    /// Same fields as Article, with Priority 2; the descendant test registers it next to Article
    /// and expects CreateContent to return it.
    /// </summary>
    public class SpecialArticle : Article
    {
        public override int Priority => 2;
    }

    public class OtherArticle : Article
    {
        /// <summary>
        /// Setting Repository to "other" in the constructor ties this type to the other repository,
        /// where the first test expects it instead of Article.
        /// </summary>
        public OtherArticle() { Repository = "other"; }
        public override int Priority => 2;
    }

    public class CategoryBuilder : IContentBuilder<ContentCategory>
    {
        /// <summary>
        /// Static, so once any context has used this builder it stays true for the rest of the
        /// process.
        /// </summary>
        public static bool Used;
        public bool RunBaseBuilders => true;
        public void OnModelCreating(RepositoryDbContext context, ModelBuilder modelBuilder, string repositoryName, Schema schema, string key)
        {
            Used = true;
            // Maps categories to the table named by key, with UUID, CategoryUUID and CategoryKey
            // together as the key. One content can therefore be in the same category once per
            // category key.
            modelBuilder.Entity<ContentCategory>().ToTable(key).HasKey(it => new { it.UUID, it.CategoryUUID, it.CategoryKey });
        }
    }

    /// <summary>
    /// Registers Article as the ContentBase before the caller's additions, so those come later in
    /// the service collection.
    /// </summary>
    static Host host(Action<IServiceCollection> register = null) => new Host(s =>
    {
        s.AddTransient<ContentBase, Article>();
        register?.Invoke(s);
    });

    static Article article(string uuid)
    {
        // A new context for each read, so the value comes from the database and not from an
        // instance that a writing context still tracks.
        using var ctx = RepositoryDbContext.Create("base");
        return ctx.GetByUUID<Article>(uuid);
    }

    [Fact]
    public void Content_saves_and_reads_back_with_system_values()
    {
        // OtherArticle is registered beside Article for the part at the end that uses the other
        // repository.
        using var h = host(s => s.AddTransient<ContentBase, OtherArticle>());
        Host.Repository("base");
        Article first, second;
        using (var ctx = RepositoryDbContext.Create("base"))
        {
            first = new Article { Title = "Hello World" };
            ctx.Save(first);
            second = ctx.CreateContent<Article>();
            second.Title = "Hello world";
            // The second item goes through CreateContent and SaveAsync, so both save paths must
            // set the system values checked below.
            ctx.SaveAsync(second).GetAwaiter().GetResult();
        }
        var stored = article(first.UUID);
        Assert.Equal(("Hello World", "base", "Article", 1, "hello-world"), (stored.Title, stored.Repository, stored.SchemaName, stored.Sequence, stored.UserKey));
        Assert.Equal(16, stored.UUID.Length);
        Assert.NotEqual(default, stored.UtcCreationDate);
        Assert.False(stored.IsDummy);
        // Both titles give the user key hello-world, so the later one gets hello-world-1. Sequence
        // counts 1 and then 2 in save order.
        Assert.Equal((2, "hello-world-1"), (article(second.UUID).Sequence, article(second.UUID).UserKey));

        using (var ctx = RepositoryDbContext.Create("base"))
        {
            Assert.Equal("Hello World", ((Article)ctx.GetContent("Article", first.UUID)).Title);
            Assert.Equal("Hello World", ctx.GetContent<Article>(first.UUID).Title);
            // A context of the base repository refuses content whose Repository is other.
            Assert.Throws<Exception>(() => ctx.Save(new Article { Repository = "other" }));
        }
        using (var ctx = RepositoryDbContext.Create("base"))
        {
            // The detached item has an existing UUID and carries the stored creation date,
            // modification date and Sequence. The test then expects the row's title changed and
            // its modification date moved forward.
            ctx.SaveDetached(new Article { UUID = first.UUID, Title = "Changed", Repository = "base", UtcCreationDate = stored.UtcCreationDate, UtcLastModificationDate = stored.UtcLastModificationDate, Sequence = 1 });
            ctx.SaveChanges();
        }
        Assert.Equal("Changed", article(first.UUID).Title);
        Assert.True(article(first.UUID).UtcLastModificationDate > stored.UtcLastModificationDate);

        // A schema of the same name in another repository has its own content type.
        Host.Repository("other");
        using (var ctx = RepositoryDbContext.Create("other"))
        {
            var other = ctx.CreateContent<Article>();
            ctx.Save(other);
            Assert.IsType<OtherArticle>(ctx.GetContent("Article", other.UUID));
        }
    }

    [Fact]
    public void With_schema_initialization_off_a_context_makes_no_content_table_until_the_schema_is_checked()
    {
        // With InitializeSchemas off, only CheckSchema creates the table. The table is named
        // repository.schema, base.Article, which is what the sqlite_master query looks for.
        using var h = new Host(s => s.AddTransient<ContentBase, Article>(), contentOptions: o => o.InitializeSchemas = false);
        Host.Repository("base");
        using var ctx = RepositoryDbContext.Create("base");
        Func<bool> hasTable = () => ctx.GetQuery("SELECT name FROM sqlite_master WHERE name = @name", r => r.GetString(0), new SqliteParameter("@name", "base.Article")).Any();
        Assert.False(hasTable());
        ctx.CheckSchema<Article>();
        Assert.True(hasTable());
    }

    [Fact]
    public void A_transaction_commits_when_the_action_returns_true_and_rolls_back_on_a_throw()
    {
        using var h = host();
        Host.Repository("base");
        RepositoryDbContext.UsingTransaction("base", (ctx, tx) => { ctx.Save(new Article { UUID = "KEPT", Title = "kept" }); return true; });
        // The exception passes out of UsingTransaction, and the save made before it is rolled
        // back.
        Assert.Throws<InvalidOperationException>(() => RepositoryDbContext.UsingTransaction("base", (ctx, tx) =>
        {
            ctx.Save(new Article { UUID = "LOST", Title = "lost" });
            throw new InvalidOperationException();
        }));
        // Returning false ends the transaction without a commit, so NOT is not stored; returning
        // true commits ASYNC.
        RepositoryDbContext.UsingTransactionAsync("base", async (ctx, tx) => { await ctx.SaveAsync(new Article { UUID = "NOT", Title = "not committed" }); return false; }).GetAwaiter().GetResult();
        RepositoryDbContext.UsingTransactionAsync("base", async (ctx, tx) => { await ctx.SaveAsync(new Article { UUID = "ASYNC", Title = "async" }); return true; }).GetAwaiter().GetResult();

        Assert.NotNull(article("KEPT"));
        Assert.Null(article("LOST"));
        Assert.Null(article("NOT"));
        Assert.NotNull(article("ASYNC"));
    }

    [Fact]
    public void Next_sequence_follows_the_stored_numbers_of_its_pattern()
    {
        using var h = host();
        Host.Repository("base");
        using var ctx = RepositoryDbContext.Create("base");
        // With nothing stored, the result is the prefix, then 1 padded to four digits, then the
        // empty suffix: INV0001.
        Assert.Equal("INV0001", ctx.GetNextSequence<Article>("INV", "", 4, it => it.Number));
        // Only INV0039 and INV0041 are INV followed by four digits and nothing after. INV041,
        // INVX999 and INV9999/B do not fit when the suffix is empty, so the highest is 41 and the
        // next is INV0042.
        foreach (var number in new[] { "INV0039", "INV0041", "INV041", "INVX999", "INV9999/B" })
            ctx.Save(new Article { Number = number });
        Assert.Equal("INV0042", ctx.GetNextSequence<Article>("INV", "", 4, it => it.Number));
        // With suffix /B only INV9999/B fits. 9999 + 1 needs five digits, so the width 4 acts as a
        // minimum and gives INV10000/B.
        Assert.Equal("INV10000/B", ctx.GetNextSequence<Article>("INV", "/B", 4, it => it.Number));
    }

    [Fact]
    public void Query_helpers_run_sql_and_like_filters()
    {
        using var h = host();
        Host.Repository("base");
        using var ctx = RepositoryDbContext.Create("base");
        ctx.Save(new Article { Title = "Hello" });
        ctx.Save(new Article { Title = "World" });
        // Raw SQL names the table in brackets as [base.Article] and binds @title as a
        // SqliteParameter.
        Assert.Equal(new[] { "Hello" }, ctx.GetQuery("SELECT Title FROM [base.Article] WHERE Title = @title", r => r.GetString(0), new SqliteParameter("@title", "Hello")).ToList());
        // The test expects the lowercase pattern w% to find World, even though
        // StringComparison.Ordinal is passed.
        Assert.Equal("World", ctx.Set<Article>().Where(EfCoreHelper.EFLikeExpression<Article>(it => it.Title, "w%", StringComparison.Ordinal)).Single().Title);
        Assert.Equal(2, ctx.Set<Article>().CountWithTry(ctx));
        // EF Core cannot translate GetHashCode to SQL, so counting fails and CountWithTry gives
        // null instead of throwing.
        Assert.Null(ctx.Set<Article>().Where(it => it.Title.GetHashCode() == 1).CountWithTry(ctx));
    }

    [Fact]
    public void Content_is_put_in_a_category_found_by_it_and_taken_out()
    {
        using var h = host();
        Host.Repository("base");
        using var ctx = RepositoryDbContext.Create("base");
        // News is saved in the categories folder and serves as the category of the other two
        // articles.
        var news = new Article { Title = "News", FolderName = "categories" };
        var first = new Article { Title = "First" };
        var second = new Article { Title = "Second" };
        foreach (var item in new[] { news, first, second })
            ctx.Save(item);
        ctx.AddToCategory(first, news);
        ctx.AddToCategory(second, news, "top");
        ctx.SaveChanges();

        Assert.True(ctx.IsInCategory(first, news));
        // Second was added under the key top, so a check without that key does not find it.
        Assert.False(ctx.IsInCategory(second, news));
        Assert.True(ctx.IsInCategory(second, news, "top"));
        var categories = ctx.Set<Article>().Where(it => it.UUID == news.UUID);
        Assert.Equal(new[] { "First" }, ctx.WhereCategory(ctx.Set<Article>(), categories).Select(it => it.Title));
        Assert.Equal(new[] { "Second" }, ctx.WhereCategory(ctx.Set<Article>(), categories, "top").Select(it => it.Title));
        // Adding the same content to the same category again returns the same link object, so no
        // second link is made.
        Assert.Same(ctx.AddToCategory(first, news), ctx.AddToCategory(first, news));

        ctx.RemoveFromCategory(first, news);
        ctx.SaveChanges();
        Assert.False(ctx.IsInCategory(first, news));
        Assert.Empty(ctx.WhereCategory(ctx.Set<Article>(), categories));

        // A registered category builder maps the categories in place of the default mapping.
        using var custom = host(s => s.AddTransient<IContentBuilder<ContentCategory>, CategoryBuilder>());
        Host.Repository("base");
        using var customCtx = RepositoryDbContext.Create("base");
        Assert.NotNull(customCtx.Model.FindEntityType(typeof(ContentCategory)));
        Assert.True(CategoryBuilder.Used);
    }

    [Fact]
    public void A_registered_content_event_is_called_when_its_content_is_saved()
    {
        var calls = new List<string>();
        // The singleton event records each state change of Article content as state:title.
        using var h = host(s => s.AddSingleton<IContentEvent>(new ContentEventBase<Article>((sender, content, e) => calls.Add($"{e.NewState}:{content.Title}"))));
        Host.Repository("base");
        using (var ctx = RepositoryDbContext.Create("base"))
            ctx.Save(new Article { Title = "Evented" });
        // One Save gives calls for both the Added and the Unchanged state of the same item.
        Assert.Contains("Added:Evented", calls);
        Assert.Contains("Unchanged:Evented", calls);
    }

    [Fact]
    public void Content_is_kept_through_its_persistable_service()
    {
        // Registers the context-backed service for Article, so Save, AsActual, All, Exists and
        // DeleteDescendant on Article are served by it.
        using var h = host(s => s.AddTransient<IPersistableService<Article>, RepositoryContextPersistableService<Article>>());
        Host.Repository("base");
        var item = new Article { Title = "Persisted" };
        using var file = new MemoryStream(new byte[] { 1, 2, 3 });
        // The file is tied to the Attachment property by an expression. Saving stores the stream
        // and puts a virtual path into Attachment, which is mapped to a real file below.
        item.ContentFiles.Add(new ContentFile { FileName = "a.bin", Stream = file, Property = (Expression<Func<Article, string>>)(it => it.Attachment) });
        item.Save();
        Assert.False(item.IsDummy);

        // A new Article that carries only the UUID loads the stored item through AsActual.
        var stored = new Article { UUID = item.UUID }.AsActual();
        Assert.Equal("Persisted", stored.Title);
        var path = Environment.Current.MapVirtualPath(stored.Attachment);
        Assert.True(File.Exists(path));
        stored.Title = "Saved again";
        stored.Save();
        Assert.Equal("Saved again", new Article { UUID = item.UUID }.AsActual().Title);
        Assert.Single(PersistableHelper.GetService<Article>().All(new Article()));
        Assert.True(PersistableHelper.GetService<Article>().Exists(stored));

        ((IPersistable)stored).DeleteDescendant();
        Assert.Null(new Article { UUID = item.UUID }.AsActual());
        Assert.Throws<Exception>(() => new Article { UUID = item.UUID }.AsActual(true));
        Assert.False(File.Exists(path));
        Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
    }

    [Fact]
    public void A_descendant_service_keeps_base_typed_content_in_the_descendant_table()
    {
        using var h = host(s =>
        {
            s.AddTransient<ContentBase, SpecialArticle>();
            // The descendant service keeps Article content in the SpecialArticle table, and the
            // context's set of Article becomes a DescendantDbSet.
            s.AddTransient<IPersistableService<Article>, RepositoryContextPersistableDescendantService<Article, SpecialArticle>>();
        });
        Host.Repository("base");
        Article item;
        using (var ctx = RepositoryDbContext.Create("base"))
        {
            item = ctx.CreateContent<Article>();
            Assert.IsType<SpecialArticle>(item);
            Assert.IsType<DescendantDbSet<Article, SpecialArticle>>(ctx.Set<Article>());
        }
        item.Title = "Special";
        item.Save();
        Assert.IsType<SpecialArticle>(new Article { UUID = item.UUID }.AsActual());
        Assert.Equal("Special", PersistableHelper.GetService<Article>().All(new Article()).Single().Title);
        Assert.True(PersistableHelper.GetService<Article>().Exists(item));
        // Delete goes through the same service, after which Exists is false.
        item.Delete();
        Assert.False(PersistableHelper.GetService<Article>().Exists(item));
    }
}
