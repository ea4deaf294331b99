using Elvavex.Contents;
using Elvavex.Environments;
using Elvavex.Helpers;
using Elvavex.Persistency;
using Elvavex.Services;
using Elvavex.Sites;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;

// A caller's part: a data folder holding Cms_Data, the services and the environment.
var dataRoot = Path.Combine(Path.GetTempPath(), "elvavex-quickstart-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(Path.Combine(dataRoot, "Cms_Data"));

var services = new ServiceCollection();
services.AddElvavexCore();
services.AddSqlServerStandIn();
services.AddTransient<ContentBase, Article>();
var provider = services.BuildServiceProvider();
Elvavex.Environment.Current = new ApplicationEnvironment(dataRoot, () => provider);

// Services resolve through the environment, keyed ones by their key.
var fileService = Elvavex.Environment.GetService<FileService>();
var builder = Elvavex.Environment.GetService<IRepositoryBuilder>("base");
Console.WriteLine($"Services: {fileService.GetType().Name}, repository builder for 'base': {builder.GetType().Name}");

// A repository and its schema stored as JSON files under Cms_Data.
var repository = new Repository("base").AsActualOrCreate();
new Schema(repository, "Article", new[]
{
    new Column { Name = "Title", DataType = DataType.String, Length = 200, AllowNull = true },
    new Column { Name = "Number", DataType = DataType.String, Length = 20, AllowNull = true },
}).Save();
Console.WriteLine($"Schema file: {new Schema(repository, "Article").GetFilePath()}");

// A site tree; an HTML block of the parent site is read in the child.
var mainSite = new Site(null, "main");
mainSite.Save();
var czSite = new Site(mainSite, "cz");
czSite.Save();
new HtmlBlock(mainSite, "footer") { Body = "(c) Elvavex" }.Save();
var footer = new HtmlBlock(czSite, "footer").AsActual();
Console.WriteLine($"Sites: {string.Join(", ", Elvavex.Environment.GetService<ISiteManager>().AllSites().Select(it => it.FullName))}");
Console.WriteLine($"Footer in {footer.SiteName}: '{footer.Body}' from {footer.OriginalSite}, localized: {footer.IsLocalized}");

// Labels per site, found in the parent site when missing.
new Label(mainSite, "Greeting", "Hello").Save();
new Label(czSite, "Greeting", "Ahoj").Save();
new Label(mainSite, "Bye", "Goodbye").Save();
Console.WriteLine($"Labels in cz: {new Label(czSite, "Greeting").AsActual().Value}, {new Label(czSite, "Bye").AsActual().Value}");

// Content in the repository database, numbered and put in a category.
using (var ctx = RepositoryDbContext.Create("base"))
{
    var news = new Article { Title = "News" };
    ctx.Save(news);
    foreach (var title in new[] { "First article", "Second article" })
    {
        var article = new Article { Title = title, Number = ctx.GetNextSequence<Article>("INV", "", 4, it => it.Number) };
        ctx.Save(article);
        ctx.AddToCategory(article, news);
        ctx.SaveChanges();
    }
    var inNews = ctx.WhereCategory(ctx.Set<Article>(), ctx.Set<Article>().Where(it => it.UUID == news.UUID)).OrderBy(it => it.Sequence).ToList();
    foreach (var article in inNews)
        Console.WriteLine($"In '{news.Title}': {article.Number} {article.Title} (sequence {article.Sequence}, key {article.UserKey})");
}

provider.Dispose();
Directory.Delete(dataRoot, true);

[Schema("Article")]
[UserKey(nameof(Title))]
public class Article : ContentBase
{
    public Article() : base("Article") { }
    public string Title { get; set; }
    public string Number { get; set; }
}
