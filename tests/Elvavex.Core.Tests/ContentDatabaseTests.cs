using Elvavex.Contents;
using Elvavex.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Core.Tests;

public class ContentDatabaseTests
{
    static Host host() => new Host(s => s.AddTransient<ContentBase, Article>());

    [Fact]
    public void Content_saves_and_reads_back_with_system_values()
    {
        using var h = host();
        Host.Repository("base");
        string uuid;
        using (var ctx = RepositoryDbContext.Create("base"))
        {
            var article = new Article { Title = "Hello World" };
            ctx.Save(article);
            uuid = article.UUID;
        }
        using (var ctx = RepositoryDbContext.Create("base"))
        {
            var article = ctx.GetByUUID<Article>(uuid);
            Assert.Equal("Hello World", article.Title);
            Assert.Equal("base", article.Repository);
            Assert.Equal(1, article.Sequence);
            Assert.Equal("hello-world", article.UserKey);
            Assert.NotEqual(default, article.UtcCreationDate);
        }
    }
}
